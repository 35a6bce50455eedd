/*
 * Reads luggage metadata stored as text key/value rows in a SQLite meta table and parses each
 * entry into a typed field with a fallback. It also declares result records for luggage and result
 * amendments, and an amendment that pairs a step index with an actual time. Read needs an open
 * connection whose database has a meta table.
 */
using System.Text;

using Microsoft.Data.Sqlite;

namespace Hi.SqliteUtils;

public sealed record NcLuggageAmendResult
(
  bool Found,
  long Rows,
  int Ranges,
  bool Cancelled
);

public sealed record NcLuggageMeta
(
  int SchemaVersion,
  string AppVersion,
  DateTime CreatedUtc,
  DateTime? ResultCreatedUtc,
  int FirstStepIndex,
  int LastStepIndex,
  int PageSize,
  bool Finalized,
  DateTime? FinalizedUtc,
  long? RowCount,
  long? ForceRows,
  long? HeaderOnlyForceRows,
  long? EngagementRows,
  long? SourceBytes,
  DateTime? LuggageAmendedUtc
)
{
  internal static NcLuggageMeta Read(SqliteConnection conn, int schemaVersion)
  {
    Dictionary<string, string> meta = new(StringComparer.Ordinal);
    using (SqliteCommand cmd = conn.CreateCommand())
    {
      cmd.CommandText =
        """
        select key,value
        from meta;
        """;
      using SqliteDataReader reader = cmd.ExecuteReader();
      // Rows with a null value are skipped, so they look the same as absent keys. A repeated key
      // keeps the value read last.
      while (reader.Read())
        if (!reader.IsDBNull(1))
          meta[reader.GetString(0)] = reader.GetString(1)!;
    }
    // Missing or unparsable entries fall back as follows: the schema version to the caller's
    // value, both step indices to -1, page size to 0, finalized to false, and the created time to
    // DateTime's default. The other optional fields become null.
    return new(
      Int(meta, SqliteNcLuggageStorage.SchemaVersionKey) ?? schemaVersion,
      Text(meta, SqliteNcLuggageStorage.AppVersionKey)!,
      Date(meta, SqliteNcLuggageStorage.CreatedUtcKey) ?? default,
      Date(meta, SqliteNcLuggageStorage.ResultCreatedUtcKey),
      Int(meta, SqliteNcLuggageStorage.FirstStepIndexKey) ?? -1,
      Int(meta, SqliteNcLuggageStorage.LastStepIndexKey) ?? -1,
      Int(meta, SqliteNcLuggageStorage.PageSizeKey) ?? default,
      Bool(meta, SqliteNcLuggageStorage.FinalizedKey) ?? default,
      Date(meta, SqliteNcLuggageStorage.FinalizedUtcKey),
      Long(meta, SqliteNcLuggageStorage.RowCountKey),
      Long(meta, SqliteNcLuggageStorage.ForceRowsKey),
      Long(meta, SqliteNcLuggageStorage.HeaderOnlyForceRowsKey),
      Long(meta, SqliteNcLuggageStorage.EngagementRowsKey),
      Long(meta, SqliteNcLuggageStorage.SourceBytesKey),
      Date(meta, SqliteNcLuggageStorage.LuggageAmendedUtcKey)
    );
  }

  private static string? Text(Dictionary<string, string> meta, string key)
  {
    return meta.TryGetValue(key, out string? value) ? value : null;
  }

  private static int? Int(Dictionary<string, string> meta, string key)
  {
    // A missing key gives null text, which TryParse rejects, so the result is null.
    // NumberStyles.Integer allows surrounding whitespace and a sign but no group separators, so "
    // 42" gives 42 and "1,000" gives null.
    return int.TryParse(Text(meta, key), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out int value) ? value : null;
  }

  private static long? Long(Dictionary<string, string> meta, string key)
  {
    return long.TryParse(Text(meta, key), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out long value) ? value : null;
  }

  private static bool? Bool(Dictionary<string, string> meta, string key)
  {
    string? text = Text(meta, key);
    // Only the exact texts bool.TrueString and bool.FalseString, as the storage writes them, map to a
    // flag; any other text yields null.
    return text == bool.TrueString ? true : text == bool.FalseString ? false : null;
  }

  private static DateTime? Date(Dictionary<string, string> meta, string key)
  {
    // RoundtripKind keeps the kind written in the text, so a value ending in "Z" parses with Kind
    // Utc.
    return DateTime.TryParse(Text(meta, key), System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.RoundtripKind, out DateTime value) ? value : null;
  }
}

public sealed record NcResultActualTimeAmendment
{
  public int StepIndex { get; }
  public Hi.MachiningSteps.StepActualTime ActualTime { get; }

  public NcResultActualTimeAmendment
  (
    int stepIndex,
    Hi.MachiningSteps.StepActualTime actualTime
  )
  {
    // Zero is accepted; only negative indices are rejected.
    if (stepIndex is <= -1)
      throw new ArgumentOutOfRangeException(nameof(stepIndex),
        stepIndex, "Step index must be non-negative.");
    StepIndex = stepIndex;
    // The null check runs after StepIndex is assigned, but a throw here still stops construction.
    ActualTime = actualTime ?? throw new ArgumentNullException(nameof(actualTime));
  }
}

public readonly record struct NcResultAmendResult
(
  int Steps,
  int StepSlots,
  int BriefSlots,
  int Bins,
  bool Cancelled
);
