namespace KaijuProject.Unified
{
    /// <summary>
    /// Fixed list of packed resources for the Rodan character, together with the tag used alongside
    /// them.
    /// </summary>
    internal static class RodanResourceManifest
    {
        /// <summary>
        /// Treat this string as opaque and keep it exactly as written; nothing in this file reads
        /// its parts.
        /// </summary>
        internal const string CacheTag = "0.3.0-rodan-d94e441745a38806";

        /// <summary>
        /// Each entry pairs a gzip resource name with a path under "Rodan/", a long value and a
        /// 64-hex-digit digest, which is the length of a SHA-256 hash. Entries are sorted by path,
        /// and the two-digit number in each resource name equals the entry's index in this array.
        /// Inserting or removing an entry therefore shifts the numbering of every later entry.
        /// Paths always use forward slashes.
        /// </summary>
        internal static readonly KaijuAsset[] Assets = new KaijuAsset[]
        {
            new KaijuAsset("Kaiju.Project.Rodan.00.gz", "Rodan/AnimationManifest.json", 3784L, "781944B263C1B06805CC403A06CB6621827EEB5AC2D24AE128A924D964A15703"),
            new KaijuAsset("Kaiju.Project.Rodan.01.gz", "Rodan/Audio/Attacks/Beak.wav", 58256L, "AF1393BD370DD8106A0727BDA53BFB6957DC51446CF891490B021A628C68A049"),
            new KaijuAsset("Kaiju.Project.Rodan.02.gz", "Rodan/Audio/Attacks/Claw.wav", 89126L, "01561383D1B58A2E307B3BF552521881BB91DFF2984711CC9908A69817AADA0B"),
            new KaijuAsset("Kaiju.Project.Rodan.03.gz", "Rodan/Audio/Attacks/Flyby.wav", 168506L, "DEDC0645B0E8EE129C096297332AC9B3B49A44A0B99EC26943CE3498594D8C41"),
            new KaijuAsset("Kaiju.Project.Rodan.04.gz", "Rodan/Audio/Attacks/Gale.wav", 109412L, "CDBCEF0F79CD9128077F83D365848966E48F651629A12F8FD9A70915893B860A"),
            new KaijuAsset("Kaiju.Project.Rodan.05.gz", "Rodan/Audio/Attacks/Heatwave.wav", 238184L, "BBB1D7E59F6FA0447967585C33793415B63CDBF3F54B10DCDBD5CC8909B80A28"),
            new KaijuAsset("Kaiju.Project.Rodan.06.gz", "Rodan/Audio/Attacks/LavaImpact.wav", 218780L, "34C31AF99F499F1AADAFADC79EBF5FA6C864BD3B7EAC2275EBF94DF93DBA17BA"),
            new KaijuAsset("Kaiju.Project.Rodan.07.gz", "Rodan/Audio/Attacks/Supersonic.wav", 172916L, "AAC5B7B5787E8C4E9F54457CAE51F5B5BAE161E887A6F070CD5BF5FE51C9FD96"),
            new KaijuAsset("Kaiju.Project.Rodan.08.gz", "Rodan/Audio/Attacks/Wing.wav", 117350L, "646B0611C178D0D9C6C7D03253401F472C7DA5810E5028432A869B3FDA8A7032"),
            new KaijuAsset("Kaiju.Project.Rodan.09.gz", "Rodan/Audio/Rodan_(56)_Roar.ogg", 65922L, "5200861B488161261A83BD05536810E429F64530350E30CCC630AAB40846E916"),
            new KaijuAsset("Kaiju.Project.Rodan.10.gz", "Rodan/Showa_Rodan_1956.rdanim", 4922706L, "A25BDF063C3230D4F19411814D29987625979344B6433BDF0085126D82C7213B"),
            new KaijuAsset("Kaiju.Project.Rodan.11.gz", "Rodan/Showa_Rodan_1956.tabsrig", 5965966L, "7BB7902E879E65BD48D0E1DAE4F488DFC6C95A4F33731AD67FB4A03FF417A648"),
            new KaijuAsset("Kaiju.Project.Rodan.12.gz", "Rodan/Textures/Rodan56_M00_BaseColor.png", 1416747L, "B02CDC2B771F724A5FAF0E3665B083705F159614C171722FB7A6399226959295"),
            new KaijuAsset("Kaiju.Project.Rodan.13.gz", "Rodan/Textures/Rodan56_M00_Height.png", 2036186L, "A18A60AE507D16F169297CB800B4DA012F2325EE01559A2EB457F0730C9ACB05"),
            new KaijuAsset("Kaiju.Project.Rodan.14.gz", "Rodan/Textures/Rodan56_M00_Normal.png", 2879008L, "660539EDB77808F37C821B9D8A08BB6892E20C108ED566AF32E821804AC0C690"),
            new KaijuAsset("Kaiju.Project.Rodan.15.gz", "Rodan/Textures/Rodan56_M00_Roughness.png", 964821L, "124D882D5328CAB5EAC7AAC87BAD3F272D4F783203D6172B15B09A9B8FC6A832"),
            new KaijuAsset("Kaiju.Project.Rodan.16.gz", "Rodan/Textures/Rodan56_M01_BaseColor.png", 29362L, "56B94CFE7D3971707C656AE121D78B3FEB39FBDFAA8F57158DA4DBBF9164FF4D"),
            new KaijuAsset("Kaiju.Project.Rodan.17.gz", "Rodan/Textures/Rodan56_M01_Height.png", 64169L, "24B22C502BE70149FFBBA45C4F972191B340C29E48FE272852A5B1EF5B7FC92E"),
            new KaijuAsset("Kaiju.Project.Rodan.18.gz", "Rodan/Textures/Rodan56_M01_Normal.png", 113322L, "8065B7D56A477A987D74EE82E8875D2D48DFE44C62892D1FCC392B6FBB43D877"),
            new KaijuAsset("Kaiju.Project.Rodan.19.gz", "Rodan/Textures/Rodan56_M01_Roughness.png", 1500L, "62368C2526EC544B1E8C357CAA99EDC5870BE40C0C40C68609C59480E4CDDA52"),
            new KaijuAsset("Kaiju.Project.Rodan.20.gz", "Rodan/Textures/Rodan56_M02_BaseColor.png", 200895L, "70600D061831A8887F048C4A767255D1A5233B3EB693A5BD18D35BDB9A6697CB"),
            new KaijuAsset("Kaiju.Project.Rodan.21.gz", "Rodan/Textures/Rodan56_M02_Height.png", 292519L, "68F8C944946B4BEF985331AEE387FFDD46EE04740428BE5BA00C76BF2B7A3DA9"),
            new KaijuAsset("Kaiju.Project.Rodan.22.gz", "Rodan/Textures/Rodan56_M02_Normal.png", 521314L, "20D441ACD09AA2BB9CFA7D2D589F5ED1767166BBFD59CD2E86589CDCB5721BB7"),
            new KaijuAsset("Kaiju.Project.Rodan.23.gz", "Rodan/Textures/Rodan56_M02_Roughness.png", 186902L, "CBF4F2EE1C5F48ADE1A01E345EA0937373A49B6A1724AE4573C05B6F9B3FE22E"),
            new KaijuAsset("Kaiju.Project.Rodan.24.gz", "Rodan/Textures/Rodan56_M03_BaseColor.png", 3672016L, "EC6D15CE248546D536767984B15B69ABFE44FF0473291317CCF5A08B6B95EA6B"),
            new KaijuAsset("Kaiju.Project.Rodan.25.gz", "Rodan/Textures/Rodan56_M03_Height.png", 3682806L, "4308169551EDD8B99ACBF3AF441FE8D455935D88D4723F6DA900257C84948F57"),
            new KaijuAsset("Kaiju.Project.Rodan.26.gz", "Rodan/Textures/Rodan56_M03_Normal.png", 5421105L, "6E164961188D1C942992357964A5CC424979EC480A24AE91DC6CB3F04EC9A0DA"),
            new KaijuAsset("Kaiju.Project.Rodan.27.gz", "Rodan/Textures/Rodan56_M03_Roughness.png", 2424816L, "DD5F1E79A6ABDD107CEE57C4640CD45F8A779191BD479720134CBE7D58F7944E"),
            new KaijuAsset("Kaiju.Project.Rodan.28.gz", "Rodan/Textures/Rodan56_M04_BaseColor.png", 946757L, "CB3D160C3B7218EA0251A7E0C7D474CDF3751B4D673B3542E9FABB622CE9032C"),
            new KaijuAsset("Kaiju.Project.Rodan.29.gz", "Rodan/Textures/Rodan56_M04_Height.png", 887924L, "FE897CDA09D0C7C60C68FA1AB0F6DE79BAF620B7E79A14862FE2605E62A0FE11"),
            new KaijuAsset("Kaiju.Project.Rodan.30.gz", "Rodan/Textures/Rodan56_M04_Normal.png", 1222354L, "C09D8A5702EAF706E66D0F661150A8E5C5EF13A431C98AA5845EE7625F417AF9"),
            new KaijuAsset("Kaiju.Project.Rodan.31.gz", "Rodan/Textures/Rodan56_M04_Roughness.png", 495883L, "E19C981CC276C8CFC4BAAB5A5CA942EA1D0DF775AB9CF2B39E86143DC99A1441"),
            new KaijuAsset("Kaiju.Project.Rodan.32.gz", "Rodan/Textures/Rodan56_M05_BaseColor.png", 717428L, "F52AF9BA79943C758B1373DFB7CF3779B7296598FDA9F78E3072046BF98054D5"),
            new KaijuAsset("Kaiju.Project.Rodan.33.gz", "Rodan/Textures/Rodan56_M05_Height.png", 1120L, "AB5140637B7F6192E92FAC400E32E957C8A7B1682CDDD128E96E0BFBAEF50639"),
            new KaijuAsset("Kaiju.Project.Rodan.34.gz", "Rodan/Textures/Rodan56_M05_Normal.png", 1500L, "44DA437029C7D4F5D146CA74521D3494A7244D9031B18A7D0205F846F7FCDF7E"),
            new KaijuAsset("Kaiju.Project.Rodan.35.gz", "Rodan/Textures/Rodan56_M05_Roughness.png", 1500L, "97228EE80BF5BFBE3B2A116FA76657EEE8D5023DCA3BCBFFF35E47486A07063F")
        };
    }
}
