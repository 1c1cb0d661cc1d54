namespace Ai;

/// <summary>A cache entry shared by several holders, as <see cref="CacheRegistry"/> keeps its buckets and sets.</summary>
internal sealed class RefCounted<T>
{
}

/// <summary>A keyed bucket of cached images.</summary>
internal sealed class ImageBucket
{
}

/// <summary>A set of cached images.</summary>
internal sealed class ImageSet
{
}
