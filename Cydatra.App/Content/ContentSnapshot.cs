/*
 * Holds one fetched content body with its ETag, Rev, fetch time and Bucket.
 */
namespace Cydatra.App.Content
{
    public sealed class ContentSnapshot
    {
        public string Body;
        public string ETag;
        public int Rev;
        public long FetchedAtMs;
        public string Bucket;
    }
}
