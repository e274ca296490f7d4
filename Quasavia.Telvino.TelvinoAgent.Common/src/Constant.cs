namespace Quasavia.Telvino.TelvinoAgent
{
    /// <summary>
    /// Win32 answer codes shared by the agent and VDIPrepare.
    /// </summary>
    public static class Constant
    {
        public const int NERR_Success = 0;
    }
}
