// Stand-in for the game's local users, profiles and loadouts, written from the plugin's calls; not the real game.
using System.Collections.Generic;

namespace RoR2
{
    public static class LocalUserManager
    {
        private static readonly List<LocalUser> _users = new List<LocalUser>();

        public static LocalUser GetFirstLocalUser()
        {
            return _users.Count > 0 ? _users[0] : null;
        }

        /// <summary>Host-facing: signs in one local user with a fresh profile.</summary>
        public static LocalUser AddUser()
        {
            LocalUser user = new LocalUser(new UserProfile());
            _users.Add(user);
            return user;
        }
    }

    public class LocalUser
    {
        public LocalUser(UserProfile profile)
        {
            userProfile = profile;
        }

        public UserProfile userProfile { get; }
    }

    public class UserProfile
    {
        public Loadout loadout { get; } = new Loadout();
    }

    public class Loadout
    {
        public BodyLoadoutManager bodyLoadoutManager { get; } = new BodyLoadoutManager();

        /// <summary>Skin and skill variant choices per body; anything unset reads 0.</summary>
        public class BodyLoadoutManager
        {
            /// <summary>
            /// Choices are kept only in this in-memory dictionary, and nothing here saves them with
            /// the profile as the game does.
            /// </summary>
            private readonly Dictionary<BodyIndex, BodyLoadout> _bodies = new Dictionary<BodyIndex, BodyLoadout>();

            public uint GetSkinIndex(BodyIndex bodyIndex)
            {
                return _bodies.TryGetValue(bodyIndex, out BodyLoadout body) ? body.SkinIndex : 0u;
            }

            public void SetSkinIndex(BodyIndex bodyIndex, uint skinIndex)
            {
                Get(bodyIndex).SkinIndex = skinIndex;
            }

            public uint GetSkillVariant(BodyIndex bodyIndex, int skillSlot)
            {
                return _bodies.TryGetValue(bodyIndex, out BodyLoadout body) && body.Variants.TryGetValue(skillSlot, out uint variant)
                    ? variant
                    : 0u;
            }

            public void SetSkillVariant(BodyIndex bodyIndex, int skillSlot, uint skillVariant)
            {
                Get(bodyIndex).Variants[skillSlot] = skillVariant;
            }

            private BodyLoadout Get(BodyIndex bodyIndex)
            {
                if (!_bodies.TryGetValue(bodyIndex, out BodyLoadout body))
                {
                    body = new BodyLoadout();
                    _bodies[bodyIndex] = body;
                }
                return body;
            }

            private sealed class BodyLoadout
            {
                public uint SkinIndex;
                public readonly Dictionary<int, uint> Variants = new Dictionary<int, uint>();
            }
        }
    }
}
