/*
 * Reads every key/value row of the metadata table into a dictionary, then builds an immutable
 * record by parsing each known key with culture-invariant helpers. Optional entries that are
 * missing or don't parse become null. Schema version, the finalized flag and creation time fall
 * back to defaults instead.
 */
#nullable disable
using System;
using System.Collections.Generic;
using System.Globalization;
using Microsoft.Data.Sqlite;

namespace Hi.SqliteUtils;

/// <summary>
/// <c>appmeta</c> テーブルの読取結果。<see cref="FinalizedUtc"/> 等の任意キーが未記録なら null。
/// 未記録でも <see cref="SchemaVersion"/> / <see cref="Finalized"/> / <see cref="CreatedUtc"/>
/// は null でなく既定値へフォールバックする。
/// </summary>
public sealed record NcResultMeta(
	int SchemaVersion,
	string AppVersion,
	string NcName,
	DateTime CreatedUtc,
	bool Finalized,
	DateTime? FinalizedUtc,
	bool? PlayCompleted,
	int? StepCount,
	int? PositionCount,
	int? PieceCount,
	int? BriefCount,
	string WctRelPath,
	string WctSha256,
	DateTime? ActualTimesAmendedUtc,
	DateTime? BriefsAmendedUtc,
	int? NodeAttachCount)
{
	/// <summary><c>appmeta</c> を全行読む。</summary>
	internal static NcResultMeta Of(SqliteConnection c, int fallbackSchemaVersion)
	{
		// Ordinal comparer, so key lookups are case-sensitive exact matches.
		Dictionary<string, string> m = new(StringComparer.Ordinal);

		using (SqliteCommand k = c.CreateCommand())
		{
			k.CommandText = $"select Key, Value from {SqliteNcResultStorage.MetaTableName}";
			using SqliteDataReader r = k.ExecuteReader();

			// If a key appears twice, the indexer overwrites it and the last row read wins.
			while (r.Read())
				m[r.GetString(0)] = r.GetString(1);
		}

		// SchemaVersion takes the caller's fallback when the key is absent or not an integer.
		// CreatedUtc becomes DateTime's default value in that case.
		return new NcResultMeta(
			SchemaVersion: GetInt(SqliteNcResultStorage.SchemaVersionKey, m) ?? fallbackSchemaVersion,
			AppVersion: GetString(SqliteNcResultStorage.AppVersionKey, m),
			NcName: GetString(SqliteNcResultStorage.NcNameKey, m),
			CreatedUtc: GetDateTime(SqliteNcResultStorage.CreatedUtcKey, m) ?? default,
			Finalized: GetBool(SqliteNcResultStorage.FinalizedKey, m) ?? false,
			FinalizedUtc: GetDateTime(SqliteNcResultStorage.FinalizedUtcKey, m),
			PlayCompleted: GetBool(SqliteNcResultStorage.PlayCompletedKey, m),
			StepCount: GetInt(SqliteNcResultStorage.StepCountKey, m),
			PositionCount: GetInt(SqliteNcResultStorage.PositionCountKey, m),
			PieceCount: GetInt(SqliteNcResultStorage.PieceCountKey, m),
			BriefCount: GetInt(SqliteNcResultStorage.BriefCountKey, m),
			WctRelPath: GetString(SqliteNcResultStorage.WctRelPathKey, m),
			WctSha256: GetString(SqliteNcResultStorage.WctSha256Key, m),
			ActualTimesAmendedUtc: GetDateTime(SqliteNcResultStorage.ActualTimesAmendedUtcKey, m),
			BriefsAmendedUtc: GetDateTime(SqliteNcResultStorage.BriefsAmendedUtcKey, m),
			NodeAttachCount: GetInt(SqliteNcResultStorage.NodeAttachCountKey, m));
	}

	static string? GetString(string k, Dictionary<string, string> m) =>
		m.TryGetValue(k, out var x) ? x : null;

	/// <summary>
	/// TryParse returns false for null, so a missing key and a value like "12x" both give null.
	/// NumberStyles.Integer accepts surrounding whitespace and a sign, so " -3 " gives -3.
	/// </summary>
	static int? GetInt(string k, Dictionary<string, string> m) =>
		int.TryParse(GetString(k, m), NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) ? n : null;

	/// <summary>
	/// Only the exact strings "True" and "False" match; "true" or "1" give null.
	/// </summary>
	static bool? GetBool(string k, Dictionary<string, string> m) =>
		GetString(k, m) switch
		{
			var s when s == bool.TrueString => true,
			var s when s == bool.FalseString => false,
			_ => null
		};

	/// <summary>
	/// RoundtripKind keeps the kind written in the text: a trailing Z yields a Utc value, and no
	/// offset yields Unspecified.
	/// </summary>
	static DateTime? GetDateTime(string k, Dictionary<string, string> m) =>
		DateTime.TryParse(GetString(k, m), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var n) ? n : null;
}

/// <summary>テキスト片・行・文を指すアドレス。</summary>
public readonly record struct NcResultPieceAddress(int PieceId, int LineIndex, int SentenceIndex);
