/*
 * Registers the code-page encoding provider with Encoding once per process. A lock and a flag make
 * repeated or concurrent calls do nothing after the first one.
 */
using System.Text;

namespace CloudlessCam.Update
{
    public static class DotNetCoreEncoding
    {
        private static bool InitializeProvidersDone = false;
        private static object LockObject = new object();
        public static void InitializeProviders()
        {
            using (LockHelper.Enter(LockObject))
            {
                if (!InitializeProvidersDone)
                {
                    Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
                    InitializeProvidersDone = true;
                }
            }
        }
    }
}
