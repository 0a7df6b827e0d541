namespace KaijuProject.Unified
{
    /// <summary>
    /// Fixed list of packed resources for the Anguirus character, together with the tag used
    /// alongside them.
    /// </summary>
    internal static class AnguirusResourceManifest
    {
        /// <summary>
        /// Treat this string as opaque and keep it exactly as written; nothing in this file reads
        /// its parts.
        /// </summary>
        internal const string CacheTag = "0.4.5-anguirus-0623fc58acc08b18";

        /// <summary>
        /// Each entry pairs a gzip resource name with a path under "Anguirus/", a long value and a
        /// 64-hex-digit digest, which is the length of a SHA-256 hash. Entries are sorted by path,
        /// and the two-digit number in each resource name equals the entry's index in this array.
        /// Paths always use forward slashes.
        /// </summary>
        internal static readonly KaijuAsset[] Assets = new KaijuAsset[]
        {
            new KaijuAsset("Kaiju.Project.Anguirus.00.gz", "Anguirus/Anguirus1955.aanim", 1191368L, "D49BA20A046BEA423DFDB5B3C4D5DFAB07F76C9677EC51FFBDACEF796F5165ED"),
            new KaijuAsset("Kaiju.Project.Anguirus.01.gz", "Anguirus/Anguirus1955.arig", 19284L, "5D8A7B318C3477B2DD0A1087E5DDB395778E1550903B740731D21EC61A177B2B"),
            new KaijuAsset("Kaiju.Project.Anguirus.02.gz", "Anguirus/Audio/Anguirus_55_new.ogg", 3736L, "55D6617BA9CCA2DFA06427836D302989FAB976DAED790C54723E93A5025B56B6"),
            new KaijuAsset("Kaiju.Project.Anguirus.03.gz", "Anguirus/Audio/Anguirus_Roar_Millennium.ogg", 3736L, "2D9CAEA1BED82060C860AE1F8F8FEF395BCB79005726A29929D8F8D43EAEA44B"),
            new KaijuAsset("Kaiju.Project.Anguirus.04.gz", "Anguirus/Audio/Anguirus_Roar_Showa.ogg", 3736L, "F3868424FD37E3B9607C51C6AD0C739AC058C3E2348D52683A58357B628B8236"),
            new KaijuAsset("Kaiju.Project.Anguirus.05.gz", "Anguirus/GaitProfile.bin", 908L, "8B069034C73D7552B8FD39F006E469DEF51B1B241F2D777C2B9BBB68F4595A27"),
            new KaijuAsset("Kaiju.Project.Anguirus.06.gz", "Anguirus/Textures/Anguirus1955_BaseColor.png", 71L, "B2A0451A4591E65BFFC98D405992A29FDD8BE82AA7F83129673DB487AD754139"),
            new KaijuAsset("Kaiju.Project.Anguirus.07.gz", "Anguirus/Textures/Anguirus1955_Normal.png", 73L, "B528931A799ED8310DD24BF4548B109311F375E9F08880B4BE938E388CA9BA4D"),
            new KaijuAsset("Kaiju.Project.Anguirus.08.gz", "Anguirus/Textures/Anguirus1955_Roughness.png", 72L, "D5C0D4AB705DE740F914A76E707E9121CE3D83B3E92E497A05D84C14FED87E27")
        };
    }
}
