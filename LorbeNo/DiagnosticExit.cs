namespace LorbeNo;

// 診断起動の終了値。
internal enum DiagnosticExit
{
    success = 0,
    singleInstance = 1,
    startupFailed = 2,
    notAdmitted = 3
}
