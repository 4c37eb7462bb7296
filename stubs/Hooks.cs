// Stand-in for the hook library's generated On.* events, written from the plugin's calls; not the real library.
using System;
using System.Collections;
using System.Collections.Generic;

namespace On
{
    internal static class HookChain
    {
        /// <summary>The handlers of an event in subscription order (none when the event is empty).</summary>
        internal static IEnumerable<T> Handlers<T>(T hooks) where T : Delegate
        {
            if (hooks == null)
            {
                yield break;
            }
            foreach (Delegate hook in hooks.GetInvocationList())
            {
                yield return (T)hook;
            }
        }
    }
}

namespace On.RoR2
{
    /// <summary>Hooks on the body catalog's start-up.</summary>
    public static class BodyCatalog
    {
        public delegate IEnumerator orig_Init();

        public delegate IEnumerator hook_Init(orig_Init orig);

        public static event hook_Init Init;

        /// <summary>Runs every handler, the last subscribed outermost, the innermost calling the original.</summary>
        internal static IEnumerator InvokeInit(orig_Init original)
        {
            // The real hook library exposes no call like this one, because its events can only be
            // subscribed to, and it runs each chain whenever the game method itself is called;
            // here a chain runs only when stub code calls an Invoke method, as the stub HUD's
            // Awake does.
            orig_Init chain = original;
            foreach (hook_Init hook in HookChain.Handlers(Init))
            {
                orig_Init inner = chain;
                chain = () => hook(inner);
            }
            return chain();
        }
    }

    public static class MapZone
    {
        public delegate void orig_TeleportBody(global::RoR2.MapZone self, global::RoR2.CharacterBody characterBody);

        public delegate void hook_TeleportBody(orig_TeleportBody orig, global::RoR2.MapZone self, global::RoR2.CharacterBody characterBody);

        public static event hook_TeleportBody TeleportBody;

        internal static void InvokeTeleportBody(orig_TeleportBody original, global::RoR2.MapZone self, global::RoR2.CharacterBody characterBody)
        {
            orig_TeleportBody chain = original;
            foreach (hook_TeleportBody hook in HookChain.Handlers(TeleportBody))
            {
                orig_TeleportBody inner = chain;
                chain = (zone, body) => hook(inner, zone, body);
            }
            chain(self, characterBody);
        }
    }

    public static class ModelSkinController
    {
        public delegate void orig_ApplySkin(global::RoR2.ModelSkinController self, int skinIndex);

        public delegate void hook_ApplySkin(orig_ApplySkin orig, global::RoR2.ModelSkinController self, int skinIndex);

        public static event hook_ApplySkin ApplySkin;

        internal static void InvokeApplySkin(orig_ApplySkin original, global::RoR2.ModelSkinController self, int skinIndex)
        {
            orig_ApplySkin chain = original;
            foreach (hook_ApplySkin hook in HookChain.Handlers(ApplySkin))
            {
                orig_ApplySkin inner = chain;
                chain = (controller, index) => hook(inner, controller, index);
            }
            chain(self, skinIndex);
        }
    }
}

namespace On.RoR2.UI
{
    public static class HUD
    {
        public delegate void orig_Awake(global::RoR2.UI.HUD self);

        public delegate void hook_Awake(orig_Awake orig, global::RoR2.UI.HUD self);

        public static event hook_Awake Awake;

        internal static void InvokeAwake(orig_Awake original, global::RoR2.UI.HUD self)
        {
            orig_Awake chain = original;
            foreach (hook_Awake hook in HookChain.Handlers(Awake))
            {
                orig_Awake inner = chain;
                chain = hud => hook(inner, hud);
            }
            chain(self);
        }
    }
}
