/*
 * Declares location load levels; Unknown has the same value as None.
 */
namespace Cydatra.Core
{
    public enum LocationLoad { None, Low, Mid, High, Unknown = None }
}
