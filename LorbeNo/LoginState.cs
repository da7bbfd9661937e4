namespace LorbeNo;

internal enum LoginState
{
    SignedOut,
    NotAdmitted,
    Admitted
}
