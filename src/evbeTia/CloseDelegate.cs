namespace evbeTia
{
    /// <summary>
    /// Schließen einer Form über Invoke aus einem anderen Thread
    /// </summary>
    public delegate void CloseDelegate();
}
