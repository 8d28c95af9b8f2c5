namespace AlviZa.MwdServerBLL
{
    /// <summary>
    /// Outcome of a reachability check of the server address.
    /// </summary>
    public enum ServerState
    {
        Reachable,
        NotReachable,
        noInternetConnection,
        Error,
        /// <summary>The check's success under its other name: the same value as Reachable.</summary>
        Ok = Reachable
    }
}
