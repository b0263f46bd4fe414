/*
 * Registers the code-pages encoding provider with Encoding at most once per process, guarded by a
 * lock and a done flag.
 */
using System.Text;

namespace CloudlessCam.Pacemaker
{
	public static class DotNetCoreEncoding
	{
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

		static bool InitializeProvidersDone = false;

		static object LockObject = new object();
	}
}
