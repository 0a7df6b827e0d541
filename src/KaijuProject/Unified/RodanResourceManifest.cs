/*
 * Holds a fixed list of 36 Rodan asset records and a constant tag string, with no logic of its
 * own. Each record passes the KaijuAsset constructor four values in the same order: a numbered .gz
 * resource name, a relative path under Rodan/, a long value and a 64-digit hex string. The list
 * covers one JSON animation manifest, eight attack WAV sounds, one OGG roar, one .rdanim file, one
 * .tabsrig file and 24 PNG textures. The textures are four for each of the six material sets M00
 * to M05.
 */
namespace KaijuProject.Unified
{
    /// <summary>
    /// The class is static and never instantiated. The array below is built once by the type's
    /// static initialization before the class is first used, and every reader shares that same
    /// array.
    /// </summary>
    internal static class RodanResourceManifest
    {
        /// <summary>
        /// This is a const rather than a readonly field, so the compiler copies its value into each
        /// place that reads it. Nothing here derives it from the records below, so editing the
        /// table leaves this string unchanged unless it is edited as well.
        /// </summary>
        internal const string CacheTag = "0.3.0-rodan-d94e441745a38806";

        /// <summary>
        /// The resource-name numbers 00 to 35 follow array order, so Assets[12] pairs
        /// Kaiju.Project.Rodan.12.gz with Rodan56_M00_BaseColor.png. Inserting a record mid-list
        /// shifts that match for every later record. Values repeat across records: all eight
        /// Audio/Attacks WAV records carry 44144 and one shared hex string. Each texture set from
        /// M00 to M05 repeats the same pairs, with 71, 69, 73 and 72 for BaseColor, Height, Normal
        /// and Roughness. Readonly fixes only the array reference, so code that can see this class
        /// can still replace elements.
        /// </summary>
        internal static readonly KaijuAsset[] Assets = new KaijuAsset[]
        {
            new KaijuAsset("Kaiju.Project.Rodan.00.gz", "Rodan/AnimationManifest.json", 2930L, "D0FF9D891637BFB44CEA66BD8E586258E9F16FBE30B9CDFDAAA377D0E4402F0F"),
            new KaijuAsset("Kaiju.Project.Rodan.01.gz", "Rodan/Audio/Attacks/Beak.wav", 44144L, "CE7C9897B9DFD2E4DCAAB1E85EF68FFF88B919F06C3CA57D1F7667C06E1CAA51"),
            new KaijuAsset("Kaiju.Project.Rodan.02.gz", "Rodan/Audio/Attacks/Claw.wav", 44144L, "CE7C9897B9DFD2E4DCAAB1E85EF68FFF88B919F06C3CA57D1F7667C06E1CAA51"),
            new KaijuAsset("Kaiju.Project.Rodan.03.gz", "Rodan/Audio/Attacks/Flyby.wav", 44144L, "CE7C9897B9DFD2E4DCAAB1E85EF68FFF88B919F06C3CA57D1F7667C06E1CAA51"),
            new KaijuAsset("Kaiju.Project.Rodan.04.gz", "Rodan/Audio/Attacks/Gale.wav", 44144L, "CE7C9897B9DFD2E4DCAAB1E85EF68FFF88B919F06C3CA57D1F7667C06E1CAA51"),
            new KaijuAsset("Kaiju.Project.Rodan.05.gz", "Rodan/Audio/Attacks/Heatwave.wav", 44144L, "CE7C9897B9DFD2E4DCAAB1E85EF68FFF88B919F06C3CA57D1F7667C06E1CAA51"),
            new KaijuAsset("Kaiju.Project.Rodan.06.gz", "Rodan/Audio/Attacks/LavaImpact.wav", 44144L, "CE7C9897B9DFD2E4DCAAB1E85EF68FFF88B919F06C3CA57D1F7667C06E1CAA51"),
            new KaijuAsset("Kaiju.Project.Rodan.07.gz", "Rodan/Audio/Attacks/Supersonic.wav", 44144L, "CE7C9897B9DFD2E4DCAAB1E85EF68FFF88B919F06C3CA57D1F7667C06E1CAA51"),
            new KaijuAsset("Kaiju.Project.Rodan.08.gz", "Rodan/Audio/Attacks/Wing.wav", 44144L, "CE7C9897B9DFD2E4DCAAB1E85EF68FFF88B919F06C3CA57D1F7667C06E1CAA51"),
            new KaijuAsset("Kaiju.Project.Rodan.09.gz", "Rodan/Audio/Rodan_(56)_Roar.ogg", 3736L, "9B9FA231676A987F3CD01FAA77CE0DE893E7C034E3FF2FD3A7CECC5FCE12E726"),
            new KaijuAsset("Kaiju.Project.Rodan.10.gz", "Rodan/Showa_Rodan_1956.rdanim", 59648L, "2DE3F00CD4D7B6B9E9D82716F0CC90E48C5F4D8F7594D2AB9787867593882CED"),
            new KaijuAsset("Kaiju.Project.Rodan.11.gz", "Rodan/Showa_Rodan_1956.tabsrig", 32428L, "264333875C37C55D3F86480C34978CCEC3816648A1965AAF8974B33483BDD925"),
            new KaijuAsset("Kaiju.Project.Rodan.12.gz", "Rodan/Textures/Rodan56_M00_BaseColor.png", 71L, "B2A0451A4591E65BFFC98D405992A29FDD8BE82AA7F83129673DB487AD754139"),
            new KaijuAsset("Kaiju.Project.Rodan.13.gz", "Rodan/Textures/Rodan56_M00_Height.png", 69L, "CC869D27FD1D485D6DE2DB1C9A668414C961E02E5B239925501396EF38F03984"),
            new KaijuAsset("Kaiju.Project.Rodan.14.gz", "Rodan/Textures/Rodan56_M00_Normal.png", 73L, "B528931A799ED8310DD24BF4548B109311F375E9F08880B4BE938E388CA9BA4D"),
            new KaijuAsset("Kaiju.Project.Rodan.15.gz", "Rodan/Textures/Rodan56_M00_Roughness.png", 72L, "D5C0D4AB705DE740F914A76E707E9121CE3D83B3E92E497A05D84C14FED87E27"),
            new KaijuAsset("Kaiju.Project.Rodan.16.gz", "Rodan/Textures/Rodan56_M01_BaseColor.png", 71L, "B2A0451A4591E65BFFC98D405992A29FDD8BE82AA7F83129673DB487AD754139"),
            new KaijuAsset("Kaiju.Project.Rodan.17.gz", "Rodan/Textures/Rodan56_M01_Height.png", 69L, "CC869D27FD1D485D6DE2DB1C9A668414C961E02E5B239925501396EF38F03984"),
            new KaijuAsset("Kaiju.Project.Rodan.18.gz", "Rodan/Textures/Rodan56_M01_Normal.png", 73L, "B528931A799ED8310DD24BF4548B109311F375E9F08880B4BE938E388CA9BA4D"),
            new KaijuAsset("Kaiju.Project.Rodan.19.gz", "Rodan/Textures/Rodan56_M01_Roughness.png", 72L, "D5C0D4AB705DE740F914A76E707E9121CE3D83B3E92E497A05D84C14FED87E27"),
            new KaijuAsset("Kaiju.Project.Rodan.20.gz", "Rodan/Textures/Rodan56_M02_BaseColor.png", 71L, "B2A0451A4591E65BFFC98D405992A29FDD8BE82AA7F83129673DB487AD754139"),
            new KaijuAsset("Kaiju.Project.Rodan.21.gz", "Rodan/Textures/Rodan56_M02_Height.png", 69L, "CC869D27FD1D485D6DE2DB1C9A668414C961E02E5B239925501396EF38F03984"),
            new KaijuAsset("Kaiju.Project.Rodan.22.gz", "Rodan/Textures/Rodan56_M02_Normal.png", 73L, "B528931A799ED8310DD24BF4548B109311F375E9F08880B4BE938E388CA9BA4D"),
            new KaijuAsset("Kaiju.Project.Rodan.23.gz", "Rodan/Textures/Rodan56_M02_Roughness.png", 72L, "D5C0D4AB705DE740F914A76E707E9121CE3D83B3E92E497A05D84C14FED87E27"),
            new KaijuAsset("Kaiju.Project.Rodan.24.gz", "Rodan/Textures/Rodan56_M03_BaseColor.png", 71L, "B2A0451A4591E65BFFC98D405992A29FDD8BE82AA7F83129673DB487AD754139"),
            new KaijuAsset("Kaiju.Project.Rodan.25.gz", "Rodan/Textures/Rodan56_M03_Height.png", 69L, "CC869D27FD1D485D6DE2DB1C9A668414C961E02E5B239925501396EF38F03984"),
            new KaijuAsset("Kaiju.Project.Rodan.26.gz", "Rodan/Textures/Rodan56_M03_Normal.png", 73L, "B528931A799ED8310DD24BF4548B109311F375E9F08880B4BE938E388CA9BA4D"),
            new KaijuAsset("Kaiju.Project.Rodan.27.gz", "Rodan/Textures/Rodan56_M03_Roughness.png", 72L, "D5C0D4AB705DE740F914A76E707E9121CE3D83B3E92E497A05D84C14FED87E27"),
            new KaijuAsset("Kaiju.Project.Rodan.28.gz", "Rodan/Textures/Rodan56_M04_BaseColor.png", 71L, "B2A0451A4591E65BFFC98D405992A29FDD8BE82AA7F83129673DB487AD754139"),
            new KaijuAsset("Kaiju.Project.Rodan.29.gz", "Rodan/Textures/Rodan56_M04_Height.png", 69L, "CC869D27FD1D485D6DE2DB1C9A668414C961E02E5B239925501396EF38F03984"),
            new KaijuAsset("Kaiju.Project.Rodan.30.gz", "Rodan/Textures/Rodan56_M04_Normal.png", 73L, "B528931A799ED8310DD24BF4548B109311F375E9F08880B4BE938E388CA9BA4D"),
            new KaijuAsset("Kaiju.Project.Rodan.31.gz", "Rodan/Textures/Rodan56_M04_Roughness.png", 72L, "D5C0D4AB705DE740F914A76E707E9121CE3D83B3E92E497A05D84C14FED87E27"),
            new KaijuAsset("Kaiju.Project.Rodan.32.gz", "Rodan/Textures/Rodan56_M05_BaseColor.png", 71L, "B2A0451A4591E65BFFC98D405992A29FDD8BE82AA7F83129673DB487AD754139"),
            new KaijuAsset("Kaiju.Project.Rodan.33.gz", "Rodan/Textures/Rodan56_M05_Height.png", 69L, "CC869D27FD1D485D6DE2DB1C9A668414C961E02E5B239925501396EF38F03984"),
            new KaijuAsset("Kaiju.Project.Rodan.34.gz", "Rodan/Textures/Rodan56_M05_Normal.png", 73L, "B528931A799ED8310DD24BF4548B109311F375E9F08880B4BE938E388CA9BA4D"),
            new KaijuAsset("Kaiju.Project.Rodan.35.gz", "Rodan/Textures/Rodan56_M05_Roughness.png", 72L, "D5C0D4AB705DE740F914A76E707E9121CE3D83B3E92E497A05D84C14FED87E27")
        };
    }
}
