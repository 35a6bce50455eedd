namespace Hi.SqliteUtils;

// The names NcResultMeta reads the result database's Meta table by: the table, its two columns, the keys
// SqliteNcResultStorage names and the flag texts the writer stores.
internal static class pOf_serialize_deserialize_DESERIALIZE
{
	internal const string mZ = "True";
	internal const string mA = "False";

	internal static class mB
	{
		internal const string mD = "Key";
		internal const string mE = "Value";
		internal const string mF = SqliteNcResultStorage.SchemaVersionKey;
		internal const string mG = SqliteNcResultStorage.AppVersionKey;
		internal const string mH = SqliteNcResultStorage.NcNameKey;
		internal const string mI = SqliteNcResultStorage.CreatedUtcKey;
		internal const string mJ = SqliteNcResultStorage.FinalizedKey;
		internal const string mK = SqliteNcResultStorage.FinalizedUtcKey;
		internal const string mL = SqliteNcResultStorage.PlayCompletedKey;
		internal const string mM = SqliteNcResultStorage.StepCountKey;
		internal const string mN = SqliteNcResultStorage.PositionCountKey;
		internal const string mO = SqliteNcResultStorage.PieceCountKey;
		internal const string mP = SqliteNcResultStorage.BriefCountKey;
		internal const string mQ = SqliteNcResultStorage.WctRelPathKey;
		internal const string mR = SqliteNcResultStorage.WctSha256Key;
		internal const string mS = SqliteNcResultStorage.ActualTimesAmendedUtcKey;
		internal const string mT = SqliteNcResultStorage.BriefsAmendedUtcKey;
		internal const string mU = SqliteNcResultStorage.NodeAttachCountKey;
	}
}

internal static class PP
{
	internal static class appmeta
	{
		internal const string _ = SqliteNcResultStorage.MetaTableName;
	}
}
