// Stand-in for the game's 3D-match kit preparation, FM.Match and SI.Match (the real game isn't on these machines).
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using SI.Core;
using SI.Match;
using UnityEngine;

namespace SI.Match
{
    public enum EntityKind { Player, Official, Ball }

    public class PlayerKitSetup : Il2CppSystem.Object
    {
        public Color shirtBackgroundColor { get; set; }
        public Color shirtForegroundColor { get; set; }
    }

    public class MatchCharacterSetup : Il2CppSystem.Object
    {
        public int teamID { get; set; }
        public bool IsGoalkeeper { get; set; }
        public EntityKind EntityKind { get; set; }
        public PlayerKitSetup kitSetup { get; set; }
        public string licensedTextureResourceID { get; set; }
    }

    /// <summary>A team's kit in a match: kitType 0 home, 1 away, 2 third.</summary>
    public class TeamKitSetup : Il2CppSystem.Object
    {
        public int teamID { get; set; }
        public int kitType { get; set; }
        public bool dontUseLicensedKits { get; set; }
    }
}

namespace FM.Match
{
    /// <summary>One match's characters: their kits are made by the two iterators, then their textures loaded by id.</summary>
    public class MatchCharacterFactory : Il2CppSystem.Object
    {
        private static int _matches;
        private readonly Dictionary<string, Texture2D> _textures = new();

        /// <summary>Host: the setups the iterators made kits for, in order.</summary>
        internal readonly List<MatchCharacterSetup> Prepared = new();

        public int m_matchId { get; } = Interlocked.Increment(ref _matches);
        public TeamKitSetup m_homeKitSetup { get; set; }
        public TeamKitSetup m_awayKitSetup { get; set; }

        public class PreparedCharacter : Il2CppSystem.Object
        {
            public MatchCharacterSetup Setup { get; set; }
        }

        /// <summary>One character's kit: state 0 makes it, 1 ends.</summary>
        public class _CreateKitAndCopyToTextureArray_d__42 : Il2CppSystem.Object
        {
            public int __1__state { get; set; }
            public MatchCharacterSetup characterSetup { get; set; }
            public MatchCharacterFactory __4__this { get; set; }

            [MethodImpl(MethodImplOptions.NoInlining)]
            public bool MoveNext()
            {
                if (__1__state != 0) { __1__state = -1; return false; }
                __4__this.Prepared.Add(characterSetup);
                __1__state = 1;
                return true;
            }
        }

        /// <summary>A batch of characters' kits: state 0 makes them all, 1 ends.</summary>
        public class _CreateKits_d__41 : Il2CppSystem.Object
        {
            public int __1__state { get; set; }
            public Il2CppReferenceArray<PreparedCharacter> characters { get; set; }
            public MatchCharacterFactory __4__this { get; set; }

            [MethodImpl(MethodImplOptions.NoInlining)]
            public bool MoveNext()
            {
                if (__1__state != 0) { __1__state = -1; return false; }
                for (var i = 0; i < characters.Length; i++)
                    __4__this.Prepared.Add(characters[i].Setup);
                __1__state = 1;
                return true;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public Texture2D GetLoadedKitTexture(string resourceID) => KitTexture(resourceID);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public Texture2D GetLicensedKitTexture(string resourceID) => KitTexture(resourceID);

        // The picture the resource map holds for the id, loaded once per match; gk_ slots are never loaded.
        private Texture2D KitTexture(string id)
        {
            if (id == null || id.Contains("/kit_textures/gk_", StringComparison.OrdinalIgnoreCase))
                return null;
            var key = ResourcesSubsystem.Key(id);
            if (_textures.TryGetValue(key, out var cached) && cached != null)
                return cached;
            var map = UnityEngine.Object.FindObjectOfType<ResourcesSubsystem>()?.m_resourceMap;
            var texture = map != null && map.TryGetValue(key, out var file) ? ResourcesSubsystem.LoadPicture(file) : null;
            if (texture != null)
                _textures[key] = texture;
            return texture;
        }
    }
}
