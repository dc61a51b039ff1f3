namespace Cytebex.Platform.IMD
{
    /// <summary>
    /// The kinds of implant the app talks to
    /// </summary>
    public enum ImplantableDeviceType
    {
        ICM1,
        ICM2,
        NGQ,
        ProclaimSpinal_Active_Tissue_Stimulator,

        ICM = ICM1
    }
}
