/*
 * Lists the preparation steps a caller can request, with Unknown as the zero default.
 */
namespace Selvidex.Telvino.VDIPrepare
{
    public enum PrepareAction
    {
        Unknown = 0,
        VDIPrepare = 1,
        SysPrep = 2,
        JoinDomain = 3,
        JoinWorkgroup = 4,
        SetComputerName = 5,
        SetStaticIP = 6
    }
}
