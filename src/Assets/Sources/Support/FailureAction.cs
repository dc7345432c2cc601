namespace Drasania.Net
{
    /// <summary>
    /// What to do after a failed TurboNet request, as FailureSolver decides it.
    /// </summary>
    public enum FailureAction
    {
        Retry,
        LoginAgain
    }
}
