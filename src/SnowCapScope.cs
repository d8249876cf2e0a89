namespace ValPerfPatcher;

/// <summary>
/// What the snow cap applies to ("Cap applies to" under [Snow]): only objects that are not building parts,
/// the pieces listed in "Capped pieces" as well, or every piece.
/// </summary>
internal enum SnowCapScope
{
    Objects,
    ListedPieces,
    AllPieces,
}
