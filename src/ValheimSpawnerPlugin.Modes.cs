using System;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace SelnoVan.ValheimSpawner
{
    public sealed partial class ValheimSpawnerPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Used both as the panel toggle's setter and by the Z hotkey. The hotkey only works with
        /// the panel closed, where the toggle cannot be seen, so a closed panel is what brings
        /// up the toast. The flag is applied by the next TickAdminPreferences, which the save
        /// makes immediate.
        /// </summary>
        private void SetAdminFly(bool enabled)
        {
            _adminFly = enabled;
            SaveAdminPreferences();
            if (!_isOpen)
                ShowAdminToast(enabled ? T("Flight enabled [Z]", "Полёт включён [Z]") : T("Flight disabled [Z]", "Полёт выключен [Z]"));
        }

        /// <summary>
        /// The B hotkey's counterpart of SetAdminFly, for free building.
        /// </summary>
        private void SetAdminCreative(bool enabled)
        {
            _adminCreative = enabled;
            SaveAdminPreferences();
            if (!_isOpen)
                ShowAdminToast(enabled ? T("Free building enabled [B]", "Строительство без затрат включено [B]")
                    : T("Free building disabled [B]", "Строительство без затрат выключено [B]"));
        }

        /// <summary>
        /// Called every 0.10 s of unscaled time from Update. Only the local player of the loaded
        /// admin context is topped up, and never a dead one (setting health would revive it).
        /// Each vital is written only when below its maximum; a maximum that cannot be read
        /// (0, NaN or infinite) leaves that vital alone.
        /// </summary>
        private void ApplyAdminVitals()
        {
            Player player = _playerComponent as Player;
            if (player == null || !ReferenceEquals(player, Player.m_localPlayer) || !HasAdminAccess || !AdminContextMatches || player.IsDead()) return;
            if (_infiniteHealth)
            {
                float maximum = player.GetMaxHealth();
                if (maximum > 0f && AdminRules.Finite(maximum) && ReadFloatMethod(player, "GetHealth") < maximum) player.SetHealth(maximum);
            }
            if (_infiniteStamina) TopUp("GetMaxStamina", "GetStamina", "m_stamina", "AddStamina");
            if (_infiniteEitr) TopUp("GetMaxEitr", "GetEitr", "m_eitr", "AddEitr");

            // Stamina and eitr are read and written by name, like adrenaline: the game's own Add
            // method first, the raw field when that method is missing.
            void TopUp(string maxGetter, string getter, string field, string adder)
            {
                float maximum = ReadFloatMethod(player, maxGetter);
                if (maximum <= 0f || !AdminRules.Finite(maximum)) return;
                float current = ReadFloatMethod(player, getter);
                if (current <= 0f) current = ReadFloatMember(player, field);
                if (current >= maximum) return;
                if (!TryInvokeFloat(player, adder, maximum - current)) TrySetFloatMember(player, field, maximum);
            }
        }

        /// <summary>
        /// Keeps the game from reacting to keys, buttons, the mouse wheel and mouse capture while
        /// the window is open (and briefly after it closes); see BlockBooleanInputPrefix. Only the
        /// game's ZInput is patched, never UnityEngine.Input, which the plug-in reads itself.
        /// </summary>
        private void InstallInputGuards()
        {
            if (_harmony == null) return;
            Type input = FindType("ZInput");
            if (input != null)
            {
                foreach (string name in new[] { "GetButton", "GetButtonDown", "GetButtonUp", "GetKey", "GetKeyDown", "GetKeyUp",
                    "GetMouseButton", "GetMouseButtonDown", "GetMouseButtonUp" })
                    PatchBooleanInputMethod(input, name);
                try
                {
                    MethodInfo wheel = AccessTools.Method(input, "GetMouseScrollWheel", Type.EmptyTypes);
                    if (wheel != null && wheel.ReturnType == typeof(float))
                        _harmony.Patch(wheel, prefix: new HarmonyMethod(typeof(ValheimSpawnerPlugin), nameof(BlockMouseScrollWheelPrefix)));
                    else Logger.LogWarning("Input guard: ZInput.GetMouseScrollWheel not found.");
                }
                catch (Exception ex) { Logger.LogWarning("Could not block ZInput.GetMouseScrollWheel: " + ex.Message); }
            }
            else Logger.LogWarning("Input guard: ZInput type not found; game input is not blocked while Nexus is open.");

            Type camera = FindType("GameCamera");
            try
            {
                MethodInfo capture = camera == null ? null : AccessTools.Method(camera, "UpdateMouseCapture");
                if (capture != null)
                    _harmony.Patch(capture, prefix: new HarmonyMethod(typeof(ValheimSpawnerPlugin), nameof(BlockCameraMouseCapturePrefix)));
                else Logger.LogWarning("Input guard: GameCamera.UpdateMouseCapture not found.");
            }
            catch (Exception ex) { Logger.LogWarning("Could not block GameCamera.UpdateMouseCapture: " + ex.Message); }
        }

        /// <summary>
        /// Creature names set by a spawn (the ZDO's VCS_CustomName) show through
        /// Character.GetHoverName, and skill gains of the local admin are scaled by
        /// _skillXpMultiplier through Skills.RaiseSkill(SkillType, float).
        /// </summary>
        private void InstallAdminPatches()
        {
            if (_harmony == null) return;
            Type characterType = _characterType ?? FindType("Character");
            try
            {
                MethodInfo hoverName = characterType == null ? null : AccessTools.Method(characterType, "GetHoverName", Type.EmptyTypes);
                if (hoverName != null && hoverName.ReturnType == typeof(string))
                    _harmony.Patch(hoverName, postfix: new HarmonyMethod(typeof(ValheimSpawnerPlugin), nameof(OverrideCustomNamePostfix)));
                else Logger.LogWarning("Custom creature names unavailable: Character.GetHoverName not found.");
            }
            catch (Exception ex) { Logger.LogWarning("Failed to hook Character.GetHoverName: " + ex.Message); }

            Type skillsType = FindType("Skills");
            int skillHooks = 0;
            if (skillsType != null)
            {
                foreach (MethodInfo method in skillsType.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    // The prefix takes the gain as argument 1 by position (__1), so only overloads
                    // shaped (SkillType, float) are patched, whatever the game names them.
                    ParameterInfo[] parameters = method.GetParameters();
                    if (method.Name != "RaiseSkill" || parameters.Length != 2 || !parameters[0].ParameterType.IsEnum || parameters[1].ParameterType != typeof(float)) continue;
                    try
                    {
                        _harmony.Patch(method, prefix: new HarmonyMethod(typeof(ValheimSpawnerPlugin), nameof(SkillXpMultiplierPrefix)));
                        skillHooks++;
                    }
                    catch (Exception ex) { Logger.LogWarning("Skill XP hook failed: " + ex.Message); }
                }
            }
            if (skillHooks == 0) Logger.LogWarning("Skill XP multiplier unavailable: Skills.RaiseSkill(SkillType, float) not found.");
        }

        /// <summary>
        /// Multiplies a positive skill gain of the local player while the admin context holds; a
        /// multiplier of 1 (or an unreadable one) leaves the gain untouched, as do other players'
        /// skills.
        /// </summary>
        private static void SkillXpMultiplierPrefix(object __instance, ref float __1)
        {
            ValheimSpawnerPlugin plugin = _activeInstance;
            Player local = Player.m_localPlayer;
            if (plugin == null || local == null || __1 <= 0f || !ReferenceEquals(local.GetSkills(), __instance)) return;
            float multiplier = plugin._skillXpMultiplier;
            if (!AdminRules.Finite(multiplier) || multiplier <= 1f || !plugin.HasAdminAccess || !plugin.AdminContextMatches) return;
            __1 *= Mathf.Min(multiplier, 1000f);
        }

        /// <summary>
        /// True on the listening server (or a single-player world), false on a client or before the
        /// network exists.
        /// </summary>
        private static bool IsServer() => ZNet.instance != null && ZNet.instance.IsServer();
    }
}
