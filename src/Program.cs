/*
 * Process entry point: creates a ComServer and runs it, so Main returns when Run returns.
 */
namespace SAP.VE.FileTransfer
{
    class Program
    {
        static void Main(string[] args)
        {
            ComServer server = new ComServer();

            server.Run();
        }
    }
}
