namespace LorbeNo.Service;

internal enum Command
{
    /// <summary>
    /// Service is the value used when no argument is given.
    /// </summary>
    Service = 0,
    SelfTest = 1,
    SelfTestToken = 2,
    SelfTestPipe = 3,
    Install = 4,
    Uninstall = 5,
    Start = 6,
    Stop = 7,
}
