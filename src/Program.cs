/*
 * Runs the activation sequence only when given the /Act switch, and only in the one process that
 * creates a machine-wide named mutex. The steps run in order and each gates the next: the date
 * window check, the already-activated check, hooking certificate validation, the send rounds, and
 * recording success in the registry.
 */
using System;

namespace activation
{
    class Program
    {
        static void Main(string[] args)
        {
            if (args.Length < 1) return;
            // Both sides are upper-cased, so /act and /ACT also match.
            if (args[0].ToUpper() == "/Act".ToUpper())
            {
                string strMutexName = @"Global\MutexForLaunchActivation";
                bool willLaunched;
                System.Threading.Mutex mutexForLaunch = new System.Threading.Mutex(true, strMutexName, out willLaunched);
                // willLaunched is false when another process already owns the Global mutex, and
                // then this one exits.
                if (!willLaunched) return;

                snActivation activation = new snActivation();

                if (activation.CheckCurrentDate())
                {
                    if (!activation.IsActivated())
                    {
                        activation.ValidCertiCheck();
                        if (activation.DoActivate())
                        {
                            activation.SetActivateStatus();
                        }
                    }
                }
                // Keeps the mutex from being collected, and its handle closed, before the work is done.
                GC.KeepAlive(mutexForLaunch);
            }
        }
    }
}
