/*
 * Holds two static dictionaries keyed by string, one for ImageBucket and one for ImageSet values
 * wrapped in RefCounted, plus a shared ten-minute entry lifetime.
 */
using System;

namespace Ai;

internal static partial class CacheRegistry
{
	private static readonly System.Collections.Generic.Dictionary<string, RefCounted<ImageBucket>> imageBuckets = new System.Collections.Generic.Dictionary<string, RefCounted<ImageBucket>>();

	private static readonly System.Collections.Generic.Dictionary<string, RefCounted<ImageSet>> imageSets = new System.Collections.Generic.Dictionary<string, RefCounted<ImageSet>>();

	private static readonly TimeSpan entryLifetime = TimeSpan.FromMinutes(10.0);
}
