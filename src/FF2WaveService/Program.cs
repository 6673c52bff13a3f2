/*
 * Entry point that hands Service1 to the Windows service control manager.
 */
using System.ServiceProcess;

namespace FF2WaveService
{
    internal static class Program
    {
        private static void Main()
        {
            ServiceBase.Run(new ServiceBase[]
            {
                new Service1()
            });
        }
    }
}
