/*
 * Builds the Resources path for a character's motion from three segments: a root, a character
 * segment and a motion segment. The root is normalized once in the constructor. GetResourcesPath
 * validates the ID and passes the segments in that order to
 * SpriteMotionResourcesPathUtility.Combine. Subclasses must map each motion value to its segment
 * and may override how the character segment is produced.
 */
using System;

namespace SimpleGameFramework.Sprite_
{
    /// <summary>
    /// キャラクターごとの画像パスを生成する共通基底です。
    ///
    /// 標準パターン:
    /// Pattern A / ABC:
    /// RootPath / CharacterId / Motion
    /// Player / Character1 / IdleMotion
    ///
    /// Pattern B / AB:
    /// RootPath / Motion / CharacterId
    /// Player / IdleMotion / Character1
    /// </summary>
    public abstract class SpriteMotionPathProviderBase<TEnum>
        : ISpriteMotionPathProvider<TEnum>
        where TEnum : struct, Enum
    {
        protected string RootPath { get; }

        protected SpriteMotionPathProviderBase(string rootPath = "")
        {
            RootPath = SpriteMotionResourcesPathUtility.Normalize(rootPath);
        }

        public string GetResourcesPath(string characterId, TEnum motion)
        {
            // Blank or whitespace-only IDs are rejected before any path is built.
            if (string.IsNullOrWhiteSpace(characterId))
            {
                throw new ArgumentException(
                    "CharacterIdが空です。Initialize(characterId)でキャラクターIDを設定してください。",
                    nameof(characterId)
                );
            }

            return SpriteMotionResourcesPathUtility.Combine(
                RootPath,
                GetCharacterPath(characterId),
                GetMotionPath(motion)
            );
        }

        /// <summary>
        /// 中間パスが不要なパターン用のオーバーロードです。
        /// 使用する場合は派生クラス側で実装してください。
        /// </summary>
        protected virtual string GetCharacterPath(string characterId)
        {
            // By default the ID is used as-is, so "Character1" becomes the character segment
            // unchanged.
            return characterId;
        }

        /// <summary>
        /// This is the only member a subclass must implement: it maps one motion value to its path
        /// segment.
        /// </summary>
        protected abstract string GetMotionPath(TEnum motion);
    }
}
