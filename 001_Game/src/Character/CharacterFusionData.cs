/*
 * Turns one spreadsheet row into a fixed fusion recipe: two materials with their counts, plus a
 * result kind and ID. The constructor parses and checks everything up front, so a bad row throws
 * while the table loads. Key joins the materials in row order, and the database relies on it for
 * lookups. GetTransformBase picks the material that is kept when the recipe produces a character.
 */
using System;
using UniqueLib.Excel2;

namespace Game.Character
{
    /// <summary>
    /// 合成レシピ1行。素材A・Bの組み合わせと必要数、結果のキャラまたはアイテム。
    /// </summary>
    public sealed class CharacterFusionData
    {
        public FusionMaterial MaterialA { get; }
        public FusionMaterial MaterialB { get; }
        public int MaterialACount { get; }
        public int MaterialBCount { get; }
        public FusionMaterialKind ResultKind { get; }
        public string ResultID { get; }

        public bool ResultIsCharacter => ResultKind == FusionMaterialKind.Character;
        public bool ResultIsItem => ResultKind == FusionMaterialKind.Item;

        /// <summary>
        /// The material pair, e.g. "Character:Slime_Blue+Item:kiwami_elixir". Saved in
        /// UnlockedFusionRecipeKeys, so its form must not change.
        /// </summary>
        public string Key => $"{MaterialA}+{MaterialB}";

        public CharacterFusionData(ExcelRow<CharacterFusionColumn> row)
        {
            if (row == null)
                throw new ArgumentNullException(nameof(row));

            MaterialA = new FusionMaterial(ParseKind(row, CharacterFusionColumn.MaterialAKind), row.GetString(CharacterFusionColumn.MaterialAID));
            MaterialB = new FusionMaterial(ParseKind(row, CharacterFusionColumn.MaterialBKind), row.GetString(CharacterFusionColumn.MaterialBID));
            // Negative counts are raised to 0, and GetTransformBase treats 0 as a material that is
            // kept rather than used up.
            MaterialACount = Math.Max(0, row.GetInt(CharacterFusionColumn.MaterialACount, 1));
            MaterialBCount = Math.Max(0, row.GetInt(CharacterFusionColumn.MaterialBCount, 1));
            ResultKind = ParseKind(row, CharacterFusionColumn.ResultKind);
            // The result ID is trimmed so that a cell of only spaces counts as empty in the check
            // below.
            ResultID = row.GetString(CharacterFusionColumn.ResultID).Trim();

            if (!MaterialA.IsValid || !MaterialB.IsValid || string.IsNullOrEmpty(ResultID))
                throw new InvalidOperationException($"Fusion material or result ID is empty. Raw row index: {row.RowIndex}");
        }

        /// <summary>
        /// The character material that is not consumed (count 0) and becomes the result in place,
        /// keeping its instance. An invalid material when the recipe makes a new character or an
        /// item.
        /// </summary>
        public FusionMaterial GetTransformBase()
        {
            // Material A is checked first, so when both are characters with a count of 0, A is the
            // base.
            if (ResultIsCharacter && MaterialA.IsCharacter && MaterialACount == 0) return MaterialA;
            if (ResultIsCharacter && MaterialB.IsCharacter && MaterialBCount == 0) return MaterialB;
            return default;
        }

        private static FusionMaterialKind ParseKind(ExcelRow<CharacterFusionColumn> row, CharacterFusionColumn column)
        {
            string value = row.GetString(column).Trim();
            // A blank kind cell means Character.
            if (string.IsNullOrEmpty(value))
                return FusionMaterialKind.Character;

            // TryParse ignores case and also accepts numeric strings, so IsDefined is needed to
            // reject numbers that are not enum values. For example, "item" parses to Item, while a
            // number outside the enum throws below.
            if (Enum.TryParse(value, true, out FusionMaterialKind kind) && Enum.IsDefined(typeof(FusionMaterialKind), kind))
                return kind;

            throw new FormatException($"Invalid FusionMaterialKind. Row: {row.RowIndex}, Column: {column}, Value: {value}");
        }
    }
}
