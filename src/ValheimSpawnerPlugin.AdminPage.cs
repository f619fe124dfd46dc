/*
 * Builds the in-game administrator page of the plugin's native HUD as a row of section tabs above
 * two side-by-side panels, then fills them according to _adminSection (world, player, skills,
 * inventory, locations, players, audit log). Every button callback either changes plugin fields
 * and calls SaveAdminPreferences, sends a server request through RequestWorldAction with a
 * ZPackage writer, or both, and most then call RebuildNativeHud so the page is drawn again from
 * the changed fields. Labels that show live values register refresh delegates in _hudDynamic
 * instead of being rebuilt. The locations section pages through server-supplied entries:
 * _loadedLocationPage is -1 until the page in _locationPage is loaded, and the page-moving and
 * refresh helpers reset it so the next build requests the page again.
 */
using BepInEx;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace SelnoVan.ValheimSpawner
{
    public sealed partial class ValheimSpawnerPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Draws the whole admin page into _nativeBody for the current _adminSection, so every tab
        /// switch or option change that calls RebuildNativeHud runs this again from the top. Only
        /// the block matching _adminSection adds controls; the two panels and the footer paragraph
        /// are always created.
        /// </summary>
        private void BuildAdminPage()
        {
            Transform panel = _nativeBody.transform;

            // Tab order fixes the meaning of _adminSection: index 0 is World, 1 Player, 2 Skills,
            // 3 Inventory, 4 Locations, 5 Players and 6 Audit log, matching the if-blocks below.
            string[] sections = {
                T("World", "Мир"),
                T("Player", "Игрок"),
                T("Skills", "Навыки"),
                T("Inventory", "Инвентарь"),
                T("Locations", "Локации"),
                T("Players", "Игроки"),
                T("Audit log", "Журнал")
            };
            for (int i = 0; i < sections.Length; i++)
            {
                // Copies the loop counter because a C# for-loop variable is shared by every
                // iteration; a delegate capturing i directly would see 7 after the loop and select
                // a non-existent tab.
                int section = i;
                // Tabs are 146 wide on a 150 step, so seven tabs span x 0 to 1046 with a 4-unit
                // gap; the one equal to _adminSection is highlighted.
                HudHighlight(HudButton(panel, sections[i],
                    i * 150f, 0f, 146f, 34f, delegate {
                        _adminSection = section;
                        SaveAdminPreferences();
                        RebuildNativeHud();
                    }), i == _adminSection);
            }

            // Both panels start 58 below the tab row and are 520 tall, so they end at 578, just
            // above the footer placed at 582.
            Transform left = HudPanel(panel, 0f, 58f, 510f, 520f);
            Transform right = HudPanel(panel, 542f, 58f, 510f, 520f);
            // Running vertical cursor: each Hud helper that takes ref y, or the explicit y +=
            // steps, moves it down so the next control stacks below.
            float y = 0f;

            if (_adminSection == 0)
            {
                HudSection(left, T("WORLD TIME",
                    "ВРЕМЯ МИРА"), ref y);
                Text clock = HudLabel(left, WorldClock(), 22,
                    HudGold);
                HudPlace(clock, 0f, y, 434f, 34f);
                y += 44f;
                // The clock text is not rebuilt on each refresh; this delegate rewrites it from
                // WorldClock() whenever the _hudDynamic entries run.
                _hudDynamic.Add(delegate {
                    clock.text = WorldClock();
                });

                string[] times = {
                    "06:00", "12:00", "18:00", "00:00"
                };
                // Parallel to times: the same index gives the label and the hour written to
                // _timeHour.
                int[] hours = { 6, 12, 18, 0 };
                for (int i = 0; i < times.Length; i++)
                {
                    // Per-iteration copy so each preset button keeps its own hour rather than the
                    // shared loop index.
                    int hour = hours[i];
                    // Two-column grid: i % 2 picks the column and i / 2 the row, so 06:00 is at
                    // (0, y), 12:00 at (222, y), 18:00 at (0, y+40) and 00:00 at (222, y+40); the
                    // y += 88 below clears both rows.
                    HudButton(left, times[i],
                        (i % 2) * 222f,
                        y + (i / 2) * 40f,
                        212f, 34f, delegate {
                            // Presets only fill the hour and minute fields (minute reset to 0) and
                            // redraw; nothing is sent until Set time is pressed.
                            _timeHour = hour;
                            _timeMinute = 0;
                            SaveAdminPreferences();
                            RebuildNativeHud();
                        });
                }
                y += 88f;
                // Hour box limited to 0–23 and minute box to 0–59 through HudIntegerInput's range
                // arguments; edits are saved immediately but not sent to the server.
                HudIntegerInput(left, 0f, y, 84f, 0, 23,
                    delegate { return _timeHour; },
                    delegate(int n) {
                        _timeHour = n;
                        SaveAdminPreferences();
                    });
                HudPlace(HudLabel(left, ":", 22, null),
                    92f, y, 24f, 34f);
                HudIntegerInput(left, 122f, y, 84f, 0, 59,
                    delegate { return _timeMinute; },
                    delegate(int n) {
                        _timeMinute = n;
                        SaveAdminPreferences();
                    });
                HudButton(left, T("Set time", "Установить"),
                    222f, y, 212f, 34f, delegate {
                        // Reads the fields into locals at click time so the packet writer uses the
                        // values shown when the button was pressed.
                        int hour = _timeHour;
                        int minute = _timeMinute;
                        RequestWorldAction(
                            AdminAction.Time,
                            delegate(ZPackage p) {
                                // Hour is written before minute; the receiving side must read the
                                // two ints in this same order because ZPackage is read
                                // sequentially.
                                p.Write(hour);
                                p.Write(minute);
                            });
                    });
                y += 48f;
                HudParagraph(left, T(
                    "Time advances to the next occurrence of HH:MM for the entire world. Passing midnight increases the day number.",
                    "Время для всего мира перейдёт вперёд до ближайших ЧЧ:ММ. При переходе через полночь номер дня увеличится."),
                    ref y, 90f);

                // From here the world section draws into the right panel by reusing the left
                // variable with a fresh cursor, so the stacking code below stays unchanged.
                left = right;
                y = 0f;
                HudSection(left, T("WEATHER",
                    "ПОГОДА"), ref y);
                // Materialised once per build; both arrows share this list, so the cycle order
                // stays fixed until the page is rebuilt.
                List<string> weatherChoices =
                    WeatherChoices().ToList();
                HudButton(left, "◀", 0f, y, 70f, 36f,
                    delegate {
                        ChangeWeather(weatherChoices, -1);
                    });
                Text weatherLabel = HudLabel(left,
                    WeatherDisplayName(_serverForcedWeather), 16,
                    HudGold);
                HudPlace(weatherLabel, 78f, y, 278f, 36f);
                // Shows _serverForcedWeather rather than a local choice, so the label changes only
                // after the server state it mirrors is updated.
                _hudDynamic.Add(delegate {
                    weatherLabel.text = WeatherDisplayName(
                        _serverForcedWeather);
                });
                HudButton(left, "▶", 364f, y, 70f, 36f,
                    delegate {
                        ChangeWeather(weatherChoices, 1);
                    });
                y += 46f;
                HudParagraph(left, T(
                    "The selected weather is applied to everyone. Dynamic restores the world's normal weather cycle.",
                    "Выбранная погода применяется ко всем игрокам. «Динамическая» возвращает обычную смену погоды."),
                    ref y, 76f);

                HudSection(left, T("RAIDS", "НАБЕГИ"), ref y);
                // The label is chosen from the server's current raid flag: when raids are disabled
                // the button offers to enable them, otherwise to stop and disable them.
                Button raidButton = HudButton(left,
                    _serverRaidsDisabled
                        ? T("Enable future raids",
                            "Включить набеги")
                        : T("Stop raid and disable raids",
                            "Остановить набег и отключить набеги"),
                    0f, y, 434f, 38f,
                    delegate {
                        RequestWorldAction(
                            AdminAction.Raids,
                            delegate(ZPackage p) {
                                // Requests the opposite of the current server flag, so one button
                                // toggles in both directions; the flag is read when the packet is
                                // written, not when the page was built.
                                p.Write(!_serverRaidsDisabled);
                            });
                    });
                // Keeps the button caption in step with _serverRaidsDisabled without a rebuild,
                // using the same two texts as the initial label.
                _hudDynamic.Add(delegate {
                    raidButton.GetComponentInChildren<Text>().text =
                        _serverRaidsDisabled
                            ? T("Enable future raids",
                                "Включить набеги")
                            : T("Stop raid and disable raids",
                                "Остановить набег и отключить набеги");
                });
                y += 46f;
                HudParagraph(left, T(
                    "Disabling stops an active raid and blocks new raids until enabled again.",
                    "Отключение завершает текущий набег и блокирует новые, пока вы снова не включите их."),
                    ref y, 72f);

                // Placed on the right panel at a fixed y of 244 instead of the running cursor, so
                // its position does not depend on the weather and raid controls above.
                HudButton(right, T(
                    "Clear all dropped items on the ground",
                    "Очистить все выброшенные предметы"), 0f,
                    244f, 434f, 40f, delegate {
                        RequestWorldAction(
                            AdminAction.ClearDroppedItems, null);
                    });
                // Separate cursor for this paragraph, starting below the 40-tall button at 244
                // plus an 8-unit gap.
                float infoY = 292f;
                HudParagraph(right, T(
                    "Removes networked item drops throughout the world. Containers and player inventories are untouched.",
                    "Удаляет лежащие в мире сетевые предметы. Содержимое контейнеров и инвентарь игроков не затрагиваются."),
                    ref infoY, 88f);
            }
            if (_adminSection == 1)
            {
                HudSection(left, T("VITALS", "РЕСУРСЫ"), ref y);
                // Vitals toggles read and write the plugin flags directly through getter and
                // setter delegates.
                AdminToggle(left, T("∞ Health",
                    "∞ Здоровье"), ref y,
                    delegate { return _infiniteHealth; },
                    delegate(bool v) {
                        _infiniteHealth = v;
                    });
                AdminToggle(left, T("∞ Stamina",
                    "∞ Выносливость"), ref y,
                    delegate { return _infiniteStamina; },
                    delegate(bool v) {
                        _infiniteStamina = v;
                    });
                AdminToggle(left, T("∞ Eitr",
                    "∞ Эйтр"), ref y,
                    delegate { return _infiniteEitr; },
                    delegate(bool v) {
                        _infiniteEitr = v;
                    });
                AdminToggle(left, T("∞ Adrenaline",
                    "∞ Адреналин"), ref y,
                    delegate { return _infiniteAdrenaline; },
                    delegate(bool v) {
                        // The extra trailing argument ties this toggle to
                        // _adrenalineHookAvailable; super damage below does the same with
                        // _outgoingDamageHookAvailable.
                        _infiniteAdrenaline = v;
                    }, _adrenalineHookAvailable);
                AdminToggle(left, T(
                    "∞ Forsaken power cooldown",
                    "∞ Перезарядка силы боссов"), ref y,
                    delegate {
                        return _infiniteGuardianPower;
                    },
                    delegate(bool v) {
                        _infiniteGuardianPower = v;
                    });
                // Own cursor with a 12-unit gap so the help text sits below the last toggle
                // without advancing y.
                float playerInfoY = y + 12f;
                HudParagraph(left,
                    T("Close Nexus before moving. Space: up; Ctrl: down; Shift: faster. Z/B shortcuts require the option on the right.",
                        "Для передвижения закройте Nexus. Пробел: вверх; Ctrl: вниз; Shift: быстрее. Горячие клавиши Z/B включаются справа."),
                    ref playerInfoY, 120f);

                left = right;
                y = 0f;
                HudSection(left, T("MOVEMENT & COMBAT",
                    "ПЕРЕДВИЖЕНИЕ И БОЙ"), ref y);
                // Flight uses the SetAdminFly method as its setter instead of a plain field
                // assignment like the other toggles.
                AdminToggle(left, T("Flight [Z]",
                    "Полёт [Z]"),
                    ref y,
                    delegate { return _adminFly; },
                    SetAdminFly);
                AdminToggle(left, T(
                    "Free building [B]",
                    "Строительство без затрат [B]"),
                    ref y,
                    delegate { return _adminCreative; },
                    delegate(bool v) {
                        _adminCreative = v;
                    });
                AdminToggle(left, T(
                    "Mobs ignore me",
                    "Мобы меня не замечают"), ref y,
                    delegate { return _adminGhost; },
                    delegate(bool v) {
                        _adminGhost = v;
                    });
                AdminToggle(left, T(
                    "Z/B while panel is closed",
                    "Z/B при закрытой панели"),
                    ref y,
                    delegate { return _adminHotkeys; },
                    delegate(bool v) {
                        _adminHotkeys = v;
                    });
                AdminToggle(left, T(
                    "Super damage (hostile mobs)",
                    "Суперурон (враждебные мобы)"),
                    ref y,
                    delegate { return _superDamage; },
                    delegate(bool v) {
                        _superDamage = v;
                    }, _outgoingDamageHookAvailable);
                Text damage = HudLabel(left,
                    T("Damage ×",
                        "Урон ×") +
                    _superDamageMultiplier.ToString(), 17, null);
                HudPlace(damage, 0f, y, 200f, 32f);
                // Input is limited to 6 characters and is applied on every accepted edit rather
                // than through a button.
                HudInput(left,
                    _superDamageMultiplier.ToString(
                        CultureInfo.InvariantCulture),
                    222f, y, 212f, 32f, 6,
                    delegate(string v) {
                        float parsedDamage;
                        // Commas become dots so both "2,5" and "2.5" parse as 2.5 under the
                        // invariant culture; values that fail to parse, are not finite or fall
                        // outside 1–25 are ignored without a message and leave the multiplier
                        // unchanged.
                        if (float.TryParse(
                                v.Replace(',', '.'),
                                NumberStyles.Float,
                                CultureInfo.InvariantCulture,
                                out parsedDamage)
                            && AdminRules.Finite(parsedDamage)
                            && parsedDamage >= 1f
                            && parsedDamage <= 25f)
                        {
                            _superDamageMultiplier = parsedDamage;
                            SaveAdminPreferences();
                            damage.text = T("Damage ×",
                                "Урон ×") +
                                parsedDamage.ToString();
                        }
                    });
                y += 46f;
                HudSection(left,
                    T("CARRY WEIGHT",
                        "ПЕРЕНОСИМЫЙ ВЕС"), ref y);
                // Starts empty; the dynamic delegate below fills it with the live limit.
                Text carryWeightStatus = HudLabel(left, "", 15,
                    null);
                HudPlace(carryWeightStatus, 0f, y, 434f, 28f);
                _hudDynamic.Add(delegate {
                    // With no local player the limit shows as a dash; otherwise GetMaxCarryWeight
                    // is formatted with up to two decimals, e.g. 300 shows as "300" and 312.5 as
                    // "312.5".
                    Player player = Player.m_localPlayer;
                    carryWeightStatus.text =
                        T("Current effective limit: ",
                            "Текущий лимит с бонусами: ") +
                        (player == null
                            ? "—"
                            : player.GetMaxCarryWeight()
                                .ToString("0.##",
                                    CultureInfo
                                        .InvariantCulture)) +
                        " kg";
                });
                y += 32f;
                // The raw text is kept in _carryWeightInput on each edit and parsed only when Set
                // is pressed, so partial input is never applied.
                HudInput(left, _carryWeightInput, 0f, y,
                    180f, 34f, 7,
                    delegate(string value) {
                        _carryWeightInput = value;
                    }, T("Base carry weight (kg)",
                        "Базовый вес (кг)"));
                HudButton(left, T("Set", "Установить"), 190f,
                    y, 118f, 34f, delegate {
                        float carryWeight;
                        // The null guard lets an untouched field parse as an empty string, which
                        // fails and shows the status message instead of throwing.
                        if (float.TryParse(
                                (_carryWeightInput ?? string.Empty)
                                .Replace(',', '.'),
                                NumberStyles.Float,
                                CultureInfo.InvariantCulture,
                                out carryWeight))
                        {
                            SetMaxCarryWeight(carryWeight);
                        }
                        else
                        {
                            _status = T(
                                "Enter a valid carry weight.",
                                "Введите корректное значение веса.");
                        }
                    });
                HudButton(left,
                    T("Restore default", "По умолчанию"), 316f,
                    y, 118f, 34f,
                    delegate {
                        ResetMaxCarryWeight();
                    });
                y += 42f;
                HudParagraph(left, T(
                    "Stored for this world and character. Status and equipment bonuses still apply.",
                    "Сохраняется для этого мира и персонажа. Бонусы от экипировки и эффектов сохраняются."),
                    ref y, 62f);
            }
            if (_adminSection == 2)
            {
                HudSection(left, T("SKILL LEVELS",
                    "УРОВНИ НАВЫКОВ"), ref y);
                Skills.SkillType[] skillChoices =
                    SkillChoices();
                // Ceiling division into pages of 36 skills with at least one page: 40 skills give
                // (40 + 35) / 36 = 2 pages, and an empty list still gives 1.
                int skillPages = Math.Max(
                    1, (skillChoices.Length + 35) / 36);
                // Clamping here is what keeps the pager arrows in range: they change _skillPage
                // without bounds, so pressing ◀ on the first page makes it -1 and this rebuild
                // clamps it back to 0.
                _skillPage = Mathf.Clamp(
                    _skillPage, 0, skillPages - 1);
                int visibleSkill = 0;
                // Page 1 of 40 skills skips 36 and takes the remaining 4.
                foreach (Skills.SkillType choice in
                         skillChoices.Skip(_skillPage * 36)
                             .Take(36))
                {
                    // Three-column grid on the right panel: for the k-th visible skill x is (k %
                    // 3) × 172 and y is (k / 3) × 38, so 36 buttons fill 12 rows ending at 418 +
                    // 34 = 452, above the pager at 470.
                    Button skillButton = HudButton(right,
                        SkillName(choice),
                        (visibleSkill % 3) * 172f,
                        (visibleSkill / 3) * 38f, 166f, 34f,
                        delegate {
                            // foreach gives each iteration its own choice variable, so every
                            // button selects its own skill.
                            _skillChoice = choice;
                            SaveAdminPreferences();
                            RebuildNativeHud();
                        });
                    // Smaller font so longer skill names fit the 166-wide buttons.
                    skillButton.GetComponentInChildren<Text>()
                        .fontSize = 14;
                    HudHighlight(skillButton,
                        choice == _skillChoice);
                    visibleSkill++;
                }
                // The pager is drawn only when the skills span more than one page.
                if (skillPages > 1)
                {
                    HudButton(right, "◀", 0f, 470f, 60f, 34f,
                        delegate {
                            _skillPage--;
                            RebuildNativeHud();
                        });
                    HudPlace(HudLabel(right,
                        (_skillPage + 1) + "/" + skillPages,
                        17, null), 80f, 474f, 340f, 30f);
                    HudButton(right, "▶", 450f, 470f, 60f, 34f,
                        delegate {
                            _skillPage++;
                            RebuildNativeHud();
                        });
                }

                Text current = HudLabel(left, "", 17, null);
                HudPlace(current, 0f, y, 434f, 32f);
                y += 38f;
                _hudDynamic.Add(delegate {
                    // Falls back to level 0 when there is no local player or skills object,
                    // through the null-conditional chain.
                    current.text = SkillName(_skillChoice) +
                        " · " + (Player.m_localPlayer?.GetSkills()
                            ?.GetSkillLevel(_skillChoice) ?? 0f)
                            .ToString("0.##");
                });
                HudPlace(HudLabel(left,
                    T("Set level (0–100)",
                        "Установить уровень (0–100)"), 17,
                    null), 0f, y, 240f, 32f);
                // Target level box limited to 0–100 and saved on edit; it is applied only by the
                // button below.
                HudIntegerInput(left, 282f, y, 152f, 0, 100,
                    delegate { return _skillTarget; },
                    delegate(int n) {
                        _skillTarget = n;
                        SaveAdminPreferences();
                    });
                y += 44f;
                HudButton(left, T(
                    "Set selected skill",
                    "Установить выбранный навык"),
                    0f, y, 434f, 36f, delegate {
                        // Passing false with the selected skill and _skillTarget sets just that
                        // skill, which may lower it.
                        SetSkillLevels(false, _skillChoice, _skillTarget);
                    });
                y += 46f;
                HudButton(left,
                    T("All skills → 100", "Все навыки → 100"),
                    0f, y, 434f, 36f, delegate {
                        // Passing true with a fixed 100 ignores _skillTarget.
                        SetSkillLevels(true, _skillChoice, 100);
                    });
                y += 48f;
                HudParagraph(left, T(
                    "Sets the chosen level exactly, including lowering it. Changes are saved with your character.",
                    "Устанавливает точный уровень, в том числе ниже текущего. Игра сохраняет навык вместе с персонажем."),
                    ref y, 84f);

                HudSection(left,
                    T("SKILL EXPERIENCE",
                        "ОПЫТ НАВЫКОВ"), ref y);
                HudInput(left, _skillXpInput, 0f, y, 150f,
                    34f, 8, delegate(string v) {
                        _skillXpInput = v;
                    });
                HudButton(left, T("Apply XP ×1–1000",
                    "Применить XP ×1–1000"), 160f, y, 274f,
                    34f, delegate {
                        float parsedXp;
                        // Same comma-tolerant invariant parse as the damage box, but out-of-range
                        // or invalid input reports a status message instead of being ignored
                        // silently.
                        if (float.TryParse(
                                _skillXpInput.Replace(',', '.'),
                                NumberStyles.Float,
                                CultureInfo.InvariantCulture,
                                out parsedXp)
                            && AdminRules.Finite(parsedXp)
                            && parsedXp >= 1f
                            && parsedXp <= 1000f)
                        {
                            _skillXpMultiplier = parsedXp;
                            SaveAdminPreferences();
                        }
                        else
                        {
                            _status = T(
                                "XP multiplier must be 1–1000.",
                                "Множитель XP должен быть от 1 до 1000.");
                        }
                    });
                y += 44f;
            }
            if (_adminSection == 3)
            {
                HudSection(left, T("MAINTENANCE", "ОБСЛУЖИВАНИЕ"), ref y);
                // Maintenance buttons pass plugin methods directly as their click handlers.
                HudButton(left, T("Heal myself", "Восстановить здоровье"), 0f, y, 434f, 36f, HealSelf);
                y += 46f;
                HudButton(left, T("Repair inventory", "Починить инвентарь"), 0f, y, 434f, 36f, RepairInventory);
                y += 46f; HudButton(left, T("Fill stacks", "Заполнить стаки"), 0f, y, 434f, 36f, MaximizeInventoryStacks);
                // BuildTrashControls advances y itself through the ref parameter.
                y += 52f; BuildTrashControls(left, ref y);
                left = right;
                y = 0f; HudSection(left, T("NEARBY CREATURE CLEANUP", "ОЧИСТКА СУЩЕСТВ РЯДОМ"), ref y);
                // The radius is read from GetKillRadius each time the page is built and shown
                // rounded to whole metres.
                HudParagraph(left, T("Radius: ", "Радиус: ") + GetKillRadius().ToString("0") + T(" m. Players are excluded.", " м. Игроки исключены."), ref y, 52f);
                // Both filters save immediately, so they carry over to later builds and sessions.
                HudToggle(left, T("Include tamed creatures", "Включить приручённых"), 0f, y, 434f, delegate { return _killIncludeTamed; }, delegate(bool v) { _killIncludeTamed = v; SaveAdminPreferences(); }); y += 42f;
                HudToggle(left, T("Include bosses", "Включить боссов"), 0f, y, 434f, delegate { return _killIncludeBosses; }, delegate(bool v) { _killIncludeBosses = v; SaveAdminPreferences(); }); y += 42f;
                HudButton(left, T("Kill nearby creatures", "Убить существ поблизости"), 0f, y, 434f, 36f, KillNearbyCreatures); y += 48f;
            }
            if (_adminSection == 4)
                BuildLocationsAdminPage(left, right);
            if (_adminSection == 5)
                BuildPlayersAdminPage(left, right);
            // The audit log is drawn on the full page instead of the two panels, though the panels
            // have already been created above.
            if (_adminSection == 6)
                BuildAuditAdminPage(panel);

            // Footer sits at 582, below the 578 bottom edge of both panels, and uses its own value
            // so no section's cursor affects it.
            y = 582f;
            HudParagraph(panel, T("Choices are saved for this world and character. Administrator rights are checked again on login.", "Выбор сохраняется для этого мира и персонажа. При входе права администратора проверяются заново."), ref y, 68f);
        }

        /// <summary>
        /// Moves the server's forced weather one step through choices in the direction of delta and
        /// sends the picked name; the local label changes only when _serverForcedWeather is
        /// updated.
        /// </summary>
        private void ChangeWeather(
            List<string> choices, int delta)
        {
            if (choices == null || choices.Count == 0) return;
            // A null forced weather is looked up as an empty string, so it matches an empty entry
            // if the list has one; otherwise IndexOf gives -1 and CycleIndex decides where
            // stepping starts.
            int current = choices.IndexOf(
                _serverForcedWeather ?? string.Empty);
            int next = AdminRules.CycleIndex(
                current, delta, choices.Count);
            // A negative index from CycleIndex means there is nothing to select, so no request is
            // sent.
            if (next < 0) return;
            // Copied into a local so the packet writer sends this exact name whenever it runs.
            string selected = choices[next];
            RequestWorldAction(AdminAction.Weather, packet => {
                packet.Write(selected);
            });
        }

        /// <summary>
        /// Null or empty means no forced weather and shows the dynamic label; otherwise the game
        /// localizer is tried, and when it is missing, returns empty or returns the key unchanged,
        /// the raw weather name is shown.
        /// </summary>
        private string WeatherDisplayName(string weather)
        {
            if (string.IsNullOrEmpty(weather))
                return T("Dynamic weather",
                    "Погода по миру");
            string localized =
                Localization.instance?.Localize(weather);
            return string.IsNullOrEmpty(localized) ||
                localized == weather ? weather : localized;
        }

        /// <summary>
        /// Draws the locations section: a paged list of server-supplied locations on the left and
        /// details, rename, teleport, delete and return controls for the selected entry on the
        /// right. It requests the page from the server when the loaded page differs from
        /// _locationPage.
        /// </summary>
        private void BuildLocationsAdminPage(Transform left, Transform right)
        {
            float y = 0f;
            HudSection(left, T("UNIQUE WORLD LOCATIONS", "УНИКАЛЬНЫЕ ЛОКАЦИИ МИРА"), ref y);
            var countLabel = HudLabel(left, T("Loading locations…", "Загрузка локаций…"), 15);
            HudPlace(countLabel, 0f, y, 274f, 32f);
            // Refresh marks the page as not loaded before requesting, so the count label goes back
            // to its loading text until data arrives.
            HudButton(left, T("Refresh", "Обновить"), 294f, y, 140f, 32f, delegate {
                _loadedLocationPage = -1;
                RequestLocationPage();
            });
            _hudDynamic.Add(delegate {
                // Three states: -1 in _loadedLocationPage means still loading, a positive total
                // shows the count, and a loaded page with total 0 shows the not-found text.
                countLabel.text = _loadedLocationPage < 0 ? T("Loading locations…", "Загрузка локаций…") : _locationTotal > 0 ? T("Unique locations: ", "Уникальных локаций: ") + _locationTotal : T("No unique locations found", "Уникальные локации не найдены");
            });
            y += 38f;
            // New point name is kept in _newLocationName on each edit and capped at
            // MaxLocationNameLength characters.
            HudInput(left, _newLocationName, 0f, y, 288f, 32f, MaxLocationNameLength, delegate(string value) { _newLocationName = value; }, T("Point name", "Имя точки"));
            HudButton(left, T("Save current position", "Сохранить текущую точку"), 294f, y, 140f, 32f, AddCurrentTeleportPoint);
            y += 38f;
            // Always draws LocationPageSize rows; rows past the loaded entries show a dash and are
            // disabled so the list keeps a fixed height.
            for (int row = 0; row < LocationPageSize; row++)
            {
                int visibleRow = row;
                var entry = row < _adminLocations.Count ? _adminLocations[row] : null;
                string name = entry == null ? "—" : LocationDisplayName(entry);
                var button = HudButton(left, name, 0f, y + row * 40f, 434f, 36f, delegate {
                    // Rechecks the bound on click because _adminLocations can be cleared or
                    // reloaded after this row was drawn.
                    if (visibleRow < _adminLocations.Count)
                    {
                        _locationSelection = visibleRow;
                        var selected = _adminLocations[visibleRow];
                        // Custom points are edited through their Name, generated locations through
                        // NameOverride, which is empty when none has been set.
                        _locationRenameInput = selected.IsCustom ? selected.Name : selected.NameOverride ?? string.Empty;
                        RebuildNativeHud();
                    }
                });
                button.interactable = entry != null;
                HudHighlight(button, entry != null && visibleRow == _locationSelection);
                button.GetComponentInChildren<Text>().fontSize = 14;
            }
            // Ceiling division with a one-page minimum: 25 locations on pages of 10 give (25 + 9)
            // / 10 = 3 pages, and 0 locations still give 1.
            int pages = Math.Max(1, (_locationTotal + LocationPageSize - 1) / LocationPageSize);
            // The pager sits at a fixed offset of 360 below the first row, so its position does
            // not follow LocationPageSize.
            HudPlace(HudLabel(left, (_locationPage + 1) + " / " + pages, 16), 80f, y + 360f + 6f, 260f, 30f);
            // Arrows are disabled on the first and last page; MoveLocationPage clamps as well.
            HudButton(left, "◀", 0f, y + 360f, 64f, 34f, delegate { MoveLocationPage(-1); }).interactable = _locationPage > 0;
            HudButton(left, "▶", 370f, y + 360f, 64f, 34f, delegate { MoveLocationPage(1); }).interactable = _locationPage + 1 < pages;

            y = 0f;
            HudSection(right, T("SELECTED LOCATION", "ВЫБРАННАЯ ЛОКАЦИЯ"), ref y);
            // A selection index outside the loaded entries, such as 0 on an empty page, counts as
            // no selection.
            var selectedLocation = _locationSelection >= 0 && _locationSelection < _adminLocations.Count ? _adminLocations[_locationSelection] : null;
            if (selectedLocation == null)
                HudParagraph(right, T("Select a location from the list. The server includes every generated unique location, even places you have not discovered.", "Выберите локацию в списке. Сервер показывает все сгенерированные уникальные места, включая ещё не открытые."), ref y, 110f);
            else
            {
                HudPlace(HudLabel(right, LocationDisplayName(selectedLocation), 20, HudGold), 0f, y, 434f, 44f);
                y += 48f;
                HudPlace(HudLabel(right, (selectedLocation.IsCustom ? T("Nexus point", "Точка Nexus") : "Prefab") + ": " + selectedLocation.Prefab, 15), 0f, y, 434f, 30f); y += 34f;
                HudPlace(HudLabel(right, "X " + selectedLocation.Position.x.ToString("0.0") + "   Y " + selectedLocation.Position.y.ToString("0.0") + "   Z " + selectedLocation.Position.z.ToString("0.0"), 15), 0f, y, 434f, 30f);
                y += 34f;
                HudPlace(HudLabel(right, T("Nexus display name (empty resets generated name)", "Имя в Nexus (пустое сбросит игровое имя)"), 14), 0f, y, 434f, 28f);
                y += 28f;
                // An empty rename box is refilled from the selection on every build, so clearing
                // the field and rebuilding brings the current name back; typing without a rebuild
                // keeps the empty value for saving.
                if (string.IsNullOrEmpty(_locationRenameInput)) _locationRenameInput = selectedLocation.IsCustom ? selectedLocation.Name : selectedLocation.NameOverride ?? string.Empty;
                HudInput(right, _locationRenameInput, 0f, y, 434f, 34f, MaxLocationNameLength, delegate(string value) { _locationRenameInput = value; }, T("Name in Nexus", "Имя в Nexus"));
                y += 40f;
                HudButton(right, T("Save name", "Сохранить имя"), 0f, y, 434f, 36f, delegate { RenameSelectedLocation(selectedLocation); });
                y += 42f;
                HudButton(right, T("Teleport to location", "Телепортироваться"), 0f, y, 434f, 36f, delegate { TeleportToSelectedLocation(selectedLocation); });
                y += 42f;
                if (selectedLocation.IsCustom)
                { HudButton(right, T("Delete Nexus point", "Удалить точку Nexus"), 0f, y, 434f, 36f, delegate { DeleteSelectedTeleportPoint(selectedLocation); }); y += 42f; }
            }
            // The return button goes to 440 or 8 below the last control, whichever is lower, so it
            // never overlaps the detail block.
            float returnY = Math.Max(y + 8f, 440f);
            // Disabled until _returnAvailable is set.
            HudButton(right, T("Return to saved point", "Вернуться в исходную точку"), 0f, returnY, 434f, 36f, delegate { ReturnFromLocation(); }).interactable = _returnAvailable;
            HudPlace(HudLabel(right, _returnAvailable ? T("Return point saved", "Исходная точка сохранена") : T("Return point appears after teleport", "Точка возврата появится после телепорта"), 14), 0f, returnY + 42f, 434f, 32f);
            // Fetches data whenever the page shown is not the page loaded, which is the case after
            // a page move, a refresh or the first visit; this runs on every rebuild while that
            // holds.
            if (_loadedLocationPage != _locationPage) RequestLocationPage();
        }

        /// <summary>
        /// Custom points and entries with an override show their name marked as a Nexus point;
        /// generated ones show the localized name, or the raw name if the localizer gives nothing
        /// new, followed by the prefab. A null Name falls back to the prefab.
        /// </summary>
        private string LocationDisplayName(NexusWorldLocation location)
        {
            string baseName = location.Name ?? location.Prefab;
            if (location.IsCustom || !string.IsNullOrWhiteSpace(location.NameOverride))
                return baseName + "  ·  " + T("Nexus point", "Точка Nexus");
            string localized = Localization.instance?.Localize(baseName);
            if (!string.IsNullOrEmpty(localized) && localized != baseName) baseName = localized;
            return baseName + "  ·  " + location.Prefab;
        }

        private void AddCurrentTeleportPoint()
        {
            // Trimmed so surrounding spaces are not sent; an empty name is still sent.
            string name = (_newLocationName ?? string.Empty).Trim();
            RequestWorldAction(AdminAction.AddLocation, packet => packet.Write(name), delegate {
                _newLocationName = string.Empty;
                // Jumps to the page where an appended entry lands, computed from the total before
                // the reload: 20 locations on pages of 10 give page index 2.
                _locationPage = _locationTotal / LocationPageSize;
                RefreshLocationPage();
            });
        }

        /// <summary>
        /// Sends the location key then the new name; the receiver must read them in that order.
        /// </summary>
        private void RenameSelectedLocation(NexusWorldLocation location)
        {
            if (location == null) return;
            string name = _locationRenameInput ?? string.Empty;
            RequestWorldAction(AdminAction.RenameLocation, packet =>
            {
                packet.Write(location.Key);
                packet.Write(name);
            }, delegate {
                // Stores the trimmed name locally after the request completes, and the page reload
                // that follows clears it again.
                _locationRenameInput = name.Trim();
                RefreshLocationPage();
            });
        }

        private void DeleteSelectedTeleportPoint(NexusWorldLocation location)
        {
            // Refuses null and non-custom locations, so generated locations cannot be deleted from
            // here even if called directly.
            if (location == null || !location.IsCustom) return;
            RequestWorldAction(AdminAction.DeleteLocation,
                packet => packet.Write(location.Key),
                delegate { RefreshLocationPage(); });
        }

        /// <summary>
        /// Drops the loaded entries, resets selection and rename text, requests the current page
        /// and redraws, so the list shows its loading state until the server answers.
        /// </summary>
        private void RefreshLocationPage()
        {
            _loadedLocationPage = -1;
            _adminLocations.Clear();
            _locationSelection = 0;
            _locationRenameInput = string.Empty;
            RequestLocationPage();
            RebuildNativeHud();
        }

        private void MoveLocationPage(int delta)
        {
            // Same ceiling page count as the pager, so a move can never go past the last page or
            // below the first.
            int pages = Math.Max(1, (_locationTotal + LocationPageSize - 1) / LocationPageSize);
            int page = Mathf.Clamp(_locationPage + delta, 0, pages - 1);
            // A move that clamps to the current page does nothing; otherwise the old entries are
            // cleared and the loaded marker reset, and the rebuild then requests the new page
            // because the two page numbers differ.
            if (page == _locationPage) return; _locationPage = page; _loadedLocationPage = -1; _locationSelection = 0; _adminLocations.Clear(); RebuildNativeHud();
        }
    }
}
