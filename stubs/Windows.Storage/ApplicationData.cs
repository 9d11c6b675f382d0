// Stand-in for the WinRT Windows.Storage.ApplicationData that only Windows has: the folder that
// StorageService keeps its database in. Compiled into the Linux tests only; the app uses the real one.
namespace Windows.Storage
{
    public class ApplicationData
    {
        public static ApplicationData Current { get; } = new ApplicationData();

        public StorageFolder LocalFolder { get; } = new StorageFolder();
    }

    public class StorageFolder
    {
        /// <summary>
        /// The folder's path; a test names its own.
        /// </summary>
        public string Path { get; set; }
    }
}
