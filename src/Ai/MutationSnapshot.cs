namespace Ai;

/// <summary>
/// Point-in-time copy of the queued mutations, one list per kind.
/// </summary>
internal sealed class MutationSnapshot
{
	/// <summary>
	/// Queued cache deletions.
	/// Each tuple: (originalLayer, templateId, templateGroupId).
	/// </summary>
	internal System.Collections.Generic.List<(string originalLayer, string templateId, string templateGroupId)> CacheDeletions = [];

	/// <summary>
	/// Queued rejected mappings.
	/// Each tuple: (rawLayer, rejectedTarget, templateId, templateGroupId).
	/// </summary>
	internal System.Collections.Generic.List<(string rawLayer, string rejectedTarget, string templateId, string templateGroupId)> Rejections = [];

	/// <summary>
	/// Queued correction deletions.
	/// Each tuple: (originalLayer, templateId, templateGroupId).
	/// </summary>
	internal System.Collections.Generic.List<(string originalLayer, string templateId, string templateGroupId)> CorrectionDeletions = [];
}
