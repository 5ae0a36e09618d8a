/*
 * An empty attribute that carries no data; only its presence on a target can matter.
 */
namespace SolmeTix.Trimming;

public sealed class KeepForReflectionAttribute : Attribute
{
}
