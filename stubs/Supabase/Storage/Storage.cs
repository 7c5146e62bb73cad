// Stands in for Supabase.Storage (storage-csharp): buckets kept as folders, each object a file at <root>/<bucket>/<path>.
using Supabase.Storage.Exceptions;

namespace Supabase.Storage
{
    public class FileOptions
    {
        public string ContentType { get; set; } = "text/plain;charset=UTF-8";
        public bool Upsert { get; set; }
    }

    public class SearchOptions
    {
        public int Limit { get; set; } = 100;
        public int Offset { get; set; }
        public string? Search { get; set; }
    }

    public class FileObject
    {
        public string? Name { get; set; }
        public string? BucketId { get; set; }
    }

    public class Client(string? root = null)
    {
        /// <summary>Default /tmp/almebex-storage: one folder for the machine, as the database behind it is one.</summary>
        public string Root { get; } = root ?? Path.Combine(Path.GetTempPath(), "almebex-storage");

        public StorageFileApi From(string id) => new(Root, id);
    }

    public class StorageFileApi
    {
        private readonly string _folder;

        internal StorageFileApi(string root, string bucketId)
        {
            BucketId = bucketId;
            _folder = Path.GetFullPath(Path.Combine(root, Safe(bucketId)));
        }

        public string BucketId { get; }

        /// <summary>Writes the object; without Upsert an existing object is a 409 as on the real service. Returns the object's key.</summary>
        public async Task<string> Upload(byte[] data, string supabasePath, FileOptions? options = null,
            EventHandler<float>? onProgress = null, bool inferContentType = true)
        {
            // options.ContentType and inferContentType are not used, so no content type is stored,
            // unlike the real service, which keeps one for each object.
            var file = PathOf(supabasePath);
            if (!(options?.Upsert ?? false) && File.Exists(file))
                throw new SupabaseStorageException("The resource already exists") { StatusCode = 409 };
            // Folders are made on demand, including the bucket's own, so any valid bucket name
            // accepts uploads; the real service rejects an upload to a bucket that was not created
            // first.
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            var temp = file + ".part";
            await File.WriteAllBytesAsync(temp, data);
            File.Move(temp, file, overwrite: true);
            onProgress?.Invoke(this, 100);
            return $"{BucketId}/{supabasePath}";
        }

        public async Task<byte[]> Download(string supabasePath, EventHandler<float>? onProgress = null)
        {
            var file = PathOf(supabasePath);
            if (!File.Exists(file)) throw new SupabaseStorageException("Object not found") { StatusCode = 404 };
            var bytes = await File.ReadAllBytesAsync(file);
            onProgress?.Invoke(this, 100);
            return bytes;
        }

        public Task<List<FileObject>?> List(string path = "", SearchOptions? options = null)
        {
            options ??= new SearchOptions();
            var folder = PathOf(path);
            if (!Directory.Exists(folder)) return Task.FromResult<List<FileObject>?>([]);
            var entries = new DirectoryInfo(folder).EnumerateFileSystemInfos()
                .Where(e => !e.Name.EndsWith(".part", StringComparison.Ordinal))
                .Where(e => string.IsNullOrEmpty(options.Search) || e.Name.Contains(options.Search, StringComparison.OrdinalIgnoreCase))
                .OrderBy(e => e.Name, StringComparer.Ordinal)
                .Skip(options.Offset).Take(options.Limit)
                .Select(e => new FileObject { Name = e.Name, BucketId = BucketId });
            return Task.FromResult<List<FileObject>?>([.. entries]);
        }

        public Task<FileObject?> Remove(string path)
        {
            var file = PathOf(path);
            if (!File.Exists(file)) return Task.FromResult<FileObject?>(null);
            File.Delete(file);
            return Task.FromResult<FileObject?>(new FileObject { Name = path, BucketId = BucketId });
        }

        /// <summary>A file:// address of the object; this local store checks no expiry.</summary>
        public Task<string> CreateSignedUrl(string path, int expiresIn)
        {
            var file = PathOf(path);
            if (!File.Exists(file)) throw new SupabaseStorageException("Object not found") { StatusCode = 404 };
            return Task.FromResult(new Uri(file).AbsoluteUri);
        }

        private string PathOf(string objectPath)
        {
            var full = Path.GetFullPath(Path.Combine(_folder, objectPath.TrimStart('/')));
            if (full != _folder && !full.StartsWith(_folder + Path.DirectorySeparatorChar, StringComparison.Ordinal))
                throw new SupabaseStorageException("Invalid key") { StatusCode = 400 };
            return full;
        }

        private static string Safe(string bucket) =>
            bucket.Length == 0 || bucket.IndexOfAny(['/', '\\']) >= 0 || bucket is "." or ".."
                ? throw new SupabaseStorageException("Invalid bucket name") { StatusCode = 400 }
                : bucket;
    }
}

namespace Supabase.Storage.Exceptions
{
    public class SupabaseStorageException(string? message, Exception? innerException = null) : Exception(message, innerException)
    {
        public int StatusCode { get; set; }
        public HttpResponseMessage? Response { get; set; }
        public string? Content { get; set; }
    }
}
