namespace CloudlessCam.Update
{
    public static class UpdateHelper
    {
        public static string WorkingDirectoryPath => AppContext.BaseDirectory;
    }
}
