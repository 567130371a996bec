/*
 * Lists content fetch results; Ok is an alias of Fresh, not a fourth value.
 */
namespace Cydatra.App.Content
{
    public enum ContentFetchStatus { Fresh, NotModified, Failed, Ok = Fresh }
}
