namespace SAP.VE.FileTransfer
{
    /// <summary>
    /// The lock count that keeps the local server process alive while it has objects handed out.
    /// </summary>
    interface IComServer
    {
        int Lock();
        int Unlock();
    }
}
