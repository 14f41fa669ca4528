// Stand-in for the Firebase Storage SDK: objects are files under a local folder.
// Tasks come back already completed, so a caller's ContinueWith runs on TaskScheduler.Current.
using System;
using System.IO;
using System.Threading.Tasks;

namespace Firebase.Storage
{
    public class FirebaseStorage
    {
        // The host sets this from its --storage option.
        public static string Folder = Path.Combine(Path.GetTempPath(), "storage");

        public static FirebaseStorage DefaultInstance { get; } = new FirebaseStorage();

        public StorageReference RootReference => new StorageReference("");
    }

    public class StorageMetadata
    {
    }

    public class StorageReference
    {
        readonly string path;

        internal StorageReference(string path) { this.path = path; }

        public StorageReference Child(string childPath)
        {
            return new StorageReference(path == "" ? childPath : path + "/" + childPath);
        }

        string FilePath => Path.GetFullPath(Path.Combine(FirebaseStorage.Folder, path));

        public Task<StorageMetadata> PutBytesAsync(byte[] bytes)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                File.WriteAllBytes(FilePath, bytes);
                return Task.FromResult(new StorageMetadata());
            }
            catch (Exception e) { return Task.FromException<StorageMetadata>(e); }
        }

        public Task<byte[]> GetBytesAsync(long maxSize)
        {
            var file = new FileInfo(FilePath);
            // A missing or oversized object fails with FileNotFoundException or IOException here,
            // unlike Firebase, which fails with a StorageException.
            if (!file.Exists) return Task.FromException<byte[]>(new FileNotFoundException("object not found: " + path));
            if (file.Length > maxSize) return Task.FromException<byte[]>(new IOException("object larger than " + maxSize + " bytes: " + path));
            return Task.FromResult(File.ReadAllBytes(file.FullName));
        }

        public Task<Uri> GetDownloadUrlAsync()
        {
            if (!File.Exists(FilePath)) return Task.FromException<Uri>(new FileNotFoundException("object not found: " + path));
            // Gives a file URI of the local copy, unlike Firebase, which gives an https download
            // URL.
            return Task.FromResult(new Uri(FilePath));
        }
    }
}
