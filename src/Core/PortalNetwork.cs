using System;
using System.Collections.Generic;
using System.Text;

namespace Altarex.Valheim.LivingCompanion.Core;

// What the companion knows about one portal it has stood at: a stable id, position, facing, the
// player-typed tag and the recorded partner id. A portal with neither a tag nor a partner reads as
// unnamed.
public readonly struct PortalNode
{
	public string Id { get; }
	public PortalPoint Position { get; }
	public float Yaw { get; }

	// The player-typed tag as read, cleaned by `PortalTags.Clean`. Case and spacing differences are
	// removed only at comparison (`PortalTags.Normalize`).
	public string Tag { get; }

	// The recorded partner id, or "" for a portal that was never connected to one.
	public string PartnerId { get; }
	public double SeenSeconds { get; }

	/// <summary>
	/// Ids are cut to 40 characters and the tag to 24, the same as MaxIdCharacters and
	/// MaxTagCharacters. Non-finite yaw becomes 0. A non-finite or negative seen time also becomes
	/// 0, which makes the node as old as possible for eviction.
	/// </summary>
	public PortalNode(string id, PortalPoint position, float yaw, string tag, string partnerId, double seenSeconds)
	{
		Id = PortalTags.Clean(id, 40);
		Position = position;
		Yaw = (float.IsNaN(yaw) || float.IsInfinity(yaw)) ? 0f : yaw;
		Tag = PortalTags.Clean(tag, 24);
		PartnerId = PortalTags.Clean(partnerId, 40);
		SeenSeconds = (double.IsNaN(seenSeconds) || double.IsInfinity(seenSeconds) || seenSeconds < 0d)
			? 0d
			: seenSeconds;
	}

	/// <summary>
	/// Upsert rejects nodes that fail this, so every stored node is valid.
	/// </summary>
	public bool Valid
	{
		get { return !string.IsNullOrEmpty(Id) && Position.Finite; }
	}

	/// <summary>
	/// A tag of punctuation only, such as "!!", stays in Tag but normalizes to "", so it is not
	/// tagged.
	/// </summary>
	public bool Tagged
	{
		get { return PortalTags.Normalize(Tag).Length > 0; }
	}

	// The same portal with a new time it was seen.
	public PortalNode WithSeen(double seenSeconds)
	{
		return new PortalNode(Id, Position, Yaw, Tag, PartnerId, seenSeconds);
	}
}

// Folds free text for tag comparisons: case, "ё"/"е" and spacing are folded, and common Russian endings
// are stripped from Cyrillic words of four or more letters, so a tag said in another grammatical form
// still matches.
public static class PortalTags
{
	public const int MaxTagCharacters = 24;

	/// <summary>
	/// Control characters become spaces, and trimming happens after truncation, so the result can
	/// be shorter than maximum: "  ab" with maximum 3 gives "a".
	/// </summary>
	public static string Clean(string text, int maximum)
	{
		if (string.IsNullOrEmpty(text))
		{
			return "";
		}

		var characters = new StringBuilder(Math.Min(text.Length, maximum));
		foreach (char ch in text)
		{
			if (characters.Length >= maximum)
			{
				break;
			}

			characters.Append(char.IsControl(ch) ? ' ' : ch);
		}
		return characters.ToString().Trim();
	}

	// Folds case and "ё" into "е", keeps letters, digits, '-' and '_', and collapses spaces, tabs and
	// non-breaking spaces between words into one space.
	public static string Normalize(string text)
	{
		if (string.IsNullOrWhiteSpace(text))
		{
			return "";
		}

		var result = new StringBuilder(text.Length);
		bool space = false;
		foreach (char raw in text)
		{
			char ch = char.ToLowerInvariant(raw);
			if (ch == '\u0451')
			{
				ch = '\u0435';
			}

			// Any other character, such as '.', is dropped without separating words, so
			// "north.gate" becomes "northgate". Leading and trailing spaces leave none behind,
			// because a space is written only before a kept character.
			if (char.IsLetterOrDigit(ch) || ch == '-' || ch == '_')
			{
				if (space && result.Length > 0)
				{
					result.Append(' ');
				}

				result.Append(ch);
				space = false;
			}
			else if (ch == ' ' || ch == '\t' || ch == '\u00a0')
			{
				space = true;
			}
		}

		return result.ToString();
	}

	private static bool Cyrillic(string word)
	{
		foreach (char ch in word)
		{
			if (ch >= '\u0430' && ch <= '\u044f')
			{
				return true;
			}
		}
		return false;
	}

	// Longest-first so a two-letter ending is stripped before a one-letter one.
	private static readonly string[] Endings =
	{
		"\u0443\u044e", "\u044e\u044e", "\u0430\u044f", "\u044f\u044f", "\u043e\u0435", "\u0435\u0435", "\u044b\u0435", "\u0438\u0435", "\u043e\u0439", "\u0435\u0439",
		"\u043e\u044e", "\u0435\u044e", "\u043e\u043c", "\u0435\u043c", "\u0430\u043c", "\u044f\u043c", "\u0430\u0445", "\u044f\u0445", "\u043e\u0432", "\u0435\u0432",
		"\u044b", "\u0438", "\u0430", "\u044f", "\u0443", "\u044e", "\u0435", "\u043e", "\u044c"
	};

	/// <summary>
	/// Only words of four or more letters containing a lower-case Cyrillic letter are stemmed, and
	/// at least three letters always remain. A four-letter word can lose only a one-letter ending;
	/// a five-letter word can lose up to two. Matches passes words already lower-cased by
	/// Normalize.
	/// </summary>
	private static string Stem(string word)
	{
		if (word.Length < 4 || !Cyrillic(word))
		{
			return word;
		}

		foreach (string ending in Endings)
		{
			if (word.Length - ending.Length >= 3 && word.EndsWith(ending, StringComparison.Ordinal))
			{
				return word.Substring(0, word.Length - ending.Length);
			}
		}
		return word;
	}

	// The same stored name after `Normalize` folding.
	public static bool SameTag(string spoken, string tag)
	{
		string normalizedSpoken = Normalize(spoken);
		string normalizedTag = Normalize(tag);
		// A blank spoken name never matches, not even an empty tag.
		return normalizedSpoken.Length > 0 && normalizedSpoken == normalizedTag;
	}

	// True when both names have the same number of words and each word pair is equal or shares a stem.
	// Never a substring match over a different number of words.
	public static bool Matches(string spoken, string tag)
	{
		string normalizedSpoken = Normalize(spoken);
		string normalizedTag = Normalize(tag);
		if (normalizedSpoken.Length == 0 || normalizedTag.Length == 0)
		{
			return false;
		}

		if (normalizedSpoken == normalizedTag)
		{
			return true;
		}

		string[] spokenWords = normalizedSpoken.Split(' ');
		string[] tagWords = normalizedTag.Split(' ');
		if (spokenWords.Length != tagWords.Length)
		{
			return false;
		}

		for (int i = 0; i < spokenWords.Length; i++)
		{
			// Stems are compared only for words that differ, so a short or non-Cyrillic word must
			// match exactly.
			if (spokenWords[i] != tagWords[i] && Stem(spokenWords[i]) != Stem(tagWords[i]))
			{
				return false;
			}
		}
		return true;
	}
}

// Every portal the companion has noted, keyed by its stable id. At most `MaxNodes` are kept; when full,
// the one with the oldest `SeenSeconds` is evicted.
public sealed class PortalNetwork
{
	public const int MaxNodes = 24;
	public const int MaxIdCharacters = 40;
	public const double SeenRefreshSeconds = 120d;

	private readonly List<PortalNode> nodes = new List<PortalNode>(MaxNodes);

	public static bool NeedsStore(in PortalNode known, in PortalNode fresh)
	{
		// Small differences are not stored: up to 0.05 in position, up to 1 in yaw, and seen time
		// alone only after more than 120 s. A node known at 100 s and seen at 215 s needs no
		// store; at 221 s it does.
		return known.Id != fresh.Id
			|| PortalPoint.Distance(known.Position, fresh.Position) > 0.05f
			|| known.Tag != fresh.Tag
			|| known.PartnerId != fresh.PartnerId
			|| Math.Abs(known.Yaw - fresh.Yaw) > 1f
			|| Math.Abs(fresh.SeenSeconds - known.SeenSeconds) > SeenRefreshSeconds;
	}

	public int Count { get { return nodes.Count; } }

	public PortalNode this[int index] { get { return nodes[index]; } }

	// A known id is replaced in place; a new one evicts the oldest node first when the network is full.
	public bool Upsert(in PortalNode node)
	{
		if (!node.Valid)
		{
			return false;
		}

		for (int i = 0; i < nodes.Count; i++)
		{
			if (nodes[i].Id == node.Id)
			{
				// Replacing keeps the node's slot and never evicts, so ids stay unique.
				nodes[i] = node;
				return true;
			}
		}

		if (nodes.Count >= MaxNodes)
		{
			// On equal oldest seen times, the lowest index is evicted.
			int oldest = 0;
			for (int i = 1; i < nodes.Count; i++)
			{
				if (nodes[i].SeenSeconds < nodes[oldest].SeenSeconds)
				{
					oldest = i;
				}
			}
			nodes.RemoveAt(oldest);
		}
		nodes.Add(node);
		return true;
	}

	public bool Remove(string id)
	{
		for (int i = 0; i < nodes.Count; i++)
		{
			if (nodes[i].Id == id)
			{
				nodes.RemoveAt(i);
				return true;
			}
		}
		return false;
	}

	public bool TryFind(string id, out PortalNode node)
	{
		node = default;
		if (string.IsNullOrEmpty(id))
		{
			return false;
		}

		for (int i = 0; i < nodes.Count; i++)
		{
			if (nodes[i].Id == id)
			{
				node = nodes[i];
				return true;
			}
		}
		return false;
	}

	// Resolves a portal's partner among the remembered portals only. A recorded partner id gives
	// `Confirmed` when that partner is known and does not point elsewhere; without one, a single other
	// portal with the same tag gives `Inferred`, and two or more give none.
	public PortalPairing TryPartner(in PortalNode a, out PortalNode partner)
	{
		partner = default;
		if (!a.Valid)
		{
			return PortalPairing.None;
		}

		if (a.PartnerId.Length > 0)
		{
			// A partner id equal to the portal's own id, an unknown partner, or a partner recorded
			// against a third portal all give None. A recorded partner id never falls back to tag
			// inference.
			if (a.PartnerId != a.Id && TryFind(a.PartnerId, out PortalNode paired) && paired.Valid &&
				(paired.PartnerId.Length == 0 || paired.PartnerId == a.Id))
			{
				partner = paired;
				return PortalPairing.Confirmed;
			}

			return PortalPairing.None;
		}

		string tag = PortalTags.Normalize(a.Tag);
		if (tag.Length == 0)
		{
			return PortalPairing.None;
		}

		int found = -1;
		for (int i = 0; i < nodes.Count; i++)
		{
			if (nodes[i].Id == a.Id)
			{
				continue;
			}

			if (PortalTags.Normalize(nodes[i].Tag) != tag)
			{
				continue;
			}

			if (found >= 0)
			{
				return PortalPairing.None;
			}
			found = i;
		}

		if (found < 0)
		{
			return PortalPairing.None;
		}

		partner = nodes[found];
		return PortalPairing.Inferred;
	}

	// Every remembered portal matching a spoken name, into `into` (cleared first). Exact `SameTag`
	// matches win outright; only when there are none are `Matches` candidates collected.
	public int FindByTag(string spoken, List<PortalNode> into)
	{
		// into must not be null; it is reused as the output buffer.
		into.Clear();
		for (int i = 0; i < nodes.Count; i++)
		{
			if (PortalTags.SameTag(spoken, nodes[i].Tag))
			{
				into.Add(nodes[i]);
			}
		}

		if (into.Count > 0)
		{
			return into.Count;
		}

		for (int i = 0; i < nodes.Count; i++)
		{
			if (PortalTags.Matches(spoken, nodes[i].Tag))
			{
				into.Add(nodes[i]);
			}
		}

		return into.Count;
	}

	// The nearest valid candidate with a confirmed partner when `preferPaired` is set, otherwise the
	// nearest valid candidate.
	public bool PickNearest(IReadOnlyList<PortalNode> candidates, PortalPoint from, bool preferPaired, out PortalNode picked)
	{
		picked = default;
		if (candidates == null)
		{
			return false;
		}

		int nearest = -1;
		int paired = -1;
		float nearestDistance = float.MaxValue;
		float pairedDistance = float.MaxValue;
		for (int i = 0; i < candidates.Count; i++)
		{
			PortalNode node = candidates[i];
			if (!node.Valid)
			{
				continue;
			}

			float distance = PortalPoint.Distance(from, node.Position);
			if (distance < nearestDistance)
			{
				nearestDistance = distance;
				nearest = i;
			}

			// Candidates no nearer than the best paired one skip TryPartner. Without preferPaired,
			// or with no confirmed candidate, the plain nearest is picked. On equal distances the
			// earlier candidate is kept.
			if (!preferPaired || distance >= pairedDistance)
			{
				continue;
			}

			if (TryPartner(in node, out _) != PortalPairing.Confirmed)
			{
				continue;
			}

			pairedDistance = distance;
			paired = i;
		}

		int pick = paired >= 0 ? paired : nearest;
		if (pick < 0)
		{
			return false;
		}

		picked = candidates[pick];
		return true;
	}

	// The nearest remembered portal no further than `maximumMeters`, or none.
	public bool Nearest(PortalPoint from, float maximumMeters, out PortalNode nearest)
	{
		nearest = default;
		float best = maximumMeters;
		bool any = false;
		for (int i = 0; i < nodes.Count; i++)
		{
			float distance = PortalPoint.Distance(from, nodes[i].Position);
			// The limit is inclusive, and on equal distances the later node replaces the earlier
			// one.
			if (distance > best)
			{
				continue;
			}

			best = distance;
			nearest = nodes[i];
			any = true;
		}

		return any;
	}
}
