/*
 * Drives the running game through its inventory, skills dialog, message hud and death flow to
 * check what the player is told and given: skill progress messages, tooltips compared against held
 * gear, armor set and skill bonuses, combat tempo, the totem rise window and the grave's contents.
 * The tests share one game through the "Game" collection fixture. Each test changes shared state
 * inside try, such as config switches, skill levels, spawned objects and the current player, and
 * puts it back in finally so the next test starts from the same player. RightClick, Tooltip and
 * WearTotem each open the inventory, act on an item's grid cell and close it again.
 */
using System.Linq;
using StandIn;
using TMPro;
using TortaTra.Config;
using TortaTra.Host;
using TortaTra.Info;
using UnityEngine;
using Xunit;

namespace TortaTra.Tests
{
    [Collection("Game")]
    public class InfoTests
    {
        /// <summary>
        /// The fixture argument is only taken so xUnit injects the shared game; tests in the same
        /// collection run one after another.
        /// </summary>
        public InfoTests(GameFixture game) { }

        // The inventory's right click uses (equips) the item; equipping takes its time.
        private static void RightClick(ItemDrop.ItemData item)
        {
            // Showing the inventory builds the grid elements that GetElement looks up.
            InventoryGui.instance.Show(null);
            InventoryGrid grid = InventoryGui.instance.m_playerGrid;
            // GetElement finds the cell from the item's grid position and the inventory width.
            grid.OnRightClick(grid.GetElement(item.m_gridPos.x, item.m_gridPos.y, Me.GetInventory().GetWidth()));
            InventoryGui.instance.Hide();
            // 100 frames let the equip finish before the caller asserts on the equipped slot.
            Engine.Frames(100);
        }

        private static string Tooltip(ItemDrop.ItemData item)
        {
            InventoryGui.instance.Show(null);
            // One frame lets the grid fill its elements and their tooltip texts before the text is
            // read.
            Engine.Frame();
            InventoryGrid grid = InventoryGui.instance.m_playerGrid;
            string text = grid.GetElement(item.m_gridPos.x, item.m_gridPos.y, Me.GetInventory().GetWidth()).m_tooltip.m_text;
            InventoryGui.instance.Hide();
            return text;
        }

        [Fact]
        public void SkillProgressTellsLevelAndPercentAtMostOnceInThreeSeconds()
        {
            Skills.Skill run = Me.GetSkills().GetSkill(Skills.SkillType.Run);
            // Level 10 makes the level part of the message " 10".
            run.m_level = 10f;
            var shown = MessageHud.instance.m_shown;
            int before = shown.Count;
            try
            {
                Me.RaiseSkill(Skills.SkillType.Run);
                // The shown percent is the floored progress toward the next level, e.g. 0.237
                // becomes 23.
                int percent = Mathf.FloorToInt(run.GetLevelPercentage() * 100f);
                // Checks that one raise moved progress, so the message text is not just " 0 %".
                Assert.True(percent > 0);
                Assert.EndsWith(" 10 · " + percent + " %", shown.Last().Value);
                Me.RaiseSkill(Skills.SkillType.Run);
                // A second raise right after the first must not add a message.
                Assert.Equal(before + 1, shown.Count);
                // 151 frames of 0.02 s is 3.02 s, just past the three-second limit, so the next
                // raise is allowed to show again.
                Engine.Frames(151, 0.02f);
                Me.RaiseSkill(Skills.SkillType.Run);
                Assert.Equal(before + 2, shown.Count);
                Assert.EndsWith(" 10 · " + Mathf.FloorToInt(run.GetLevelPercentage() * 100f) + " %", shown.Last().Value);
                Assert.Empty(Engine.Errors);
            }
            finally { Me.GetSkills().m_skillData.Remove(Skills.SkillType.Run); }
        }

        [Fact]
        public void TooltipComparesWithTheHeldSword()
        {
            ItemDrop.ItemData bronze = Give("SwordBronze"), iron = Give("SwordIron"), torch = Give("Torch"), axe = Give("AxeFlint");
            try
            {
                // Equipping the bronze sword makes it the held item that the other tooltips
                // compare against.
                RightClick(bronze);
                Assert.Same(bronze, Me.m_rightItem);
                string text = Tooltip(iron);
                // #86E07A marks a better value; the iron sword's difference shows as +20 in it.
                Assert.Contains("<color=#86E07A>+20</color>", text);
                // Lower weight counts as a gain, so -0.5 is also in the gain color.
                Assert.Contains("$item_weight: <color=#86E07A>-0.5</color>", text);
                Assert.DoesNotContain("$item_blockarmor", text);
                // The axe's attack costs more stamina than the sword's.
                Assert.Contains("$item_staminause: <color=#FF7A6E>+10</color>", Tooltip(axe));
                // The held sword compared with itself shows no gain.
                Assert.DoesNotContain("<color=#86E07A>", Tooltip(bronze));
                // A torch is never set against a sword.
                Assert.DoesNotContain("<color=#", Tooltip(torch));
                Assert.Empty(Engine.Errors);
            }
            finally { TakeAway(bronze, iron, torch, axe); }
        }

        [Fact]
        public void WornSetPiecesAddHealthAndStaminaAndTheTooltipShowsThem()
        {
            // Baselines are read before the set bonus is switched on.
            float health = Me.GetMaxHealth(), stamina = Me.GetMaxStamina();
            Cfg.ArmorSetBonus.Value = true;
            ItemDrop.ItemData helmet = Give("HelmetLeather"), chest = Give("ArmorLeatherChest");
            try
            {
                RightClick(helmet);
                Assert.Same(helmet, Me.m_helmetItem);
                // One worn piece adds 2 to both max health and max stamina.
                Assert.Equal(health + 2f, Me.GetMaxHealth());
                Assert.Equal(stamina + 2f, Me.GetMaxStamina());
                // The tooltip of the chest piece, which is not worn, lists the set bonus.
                string text = Tooltip(chest);
                Assert.Contains("$item_food_health: <color=orange>2</color>", text);
                // 1/3 matches the one set piece worn.
                Assert.Contains("<color=orange>1/3</color>", text);
                Assert.Contains("$item_food_stamina: <color=orange>6</color>", text);
                Assert.DoesNotContain("$item_food_eitr", text);
                Assert.Empty(Engine.Errors);
            }
            finally { TakeAway(helmet, chest); Cfg.ArmorSetBonus.Value = false; Engine.Frame(); }
            // Max health must fall back to the baseline once the set bonus is gone.
            Assert.Equal(health, Me.GetMaxHealth());
        }

        [Fact]
        public void ImprovedSkillsLearnFasterAndGiveHealthRegenAndDialogTexts()
        {
            Skills skills = Me.GetSkills();
            float health = Me.GetMaxHealth();
            Cfg.CaltabexSkills.Value = true;
            // Blocking at 60 is the level that the +30 health and the tooltip numbers below come
            // from.
            skills.GetSkill(Skills.SkillType.Blocking).m_level = 60f;
            Skills.Skill dodge = skills.GetSkill(Skills.SkillType.Dodge);
            dodge.m_level = 10f;
            try
            {
                Me.RaiseSkill(Skills.SkillType.Dodge);
                // With the switch on, one raise of Dodge adds 1.5 to its progress.
                Assert.Equal(1.5f, dodge.m_accumulator);
                Engine.Frame();
                // One frame applies the Blocking bonus: level 60 gives +30 max health.
                Assert.Equal(health + 30f, Me.GetMaxHealth());
                Me.m_hitPoints = 10f;
                // Zeroing the regen timer starts the regen count from now.
                Me.m_healthRegenTimer = 0f;
                // 501 frames of 0.02 s is about 10 s, in which health goes from 10 to 13.4, a
                // regen of 3.4.
                Engine.Frames(501, 0.02f);
                Assert.Equal(13.4f, Me.GetHealth(), 3);

                InventoryGui.instance.Show(null);
                InventoryGui.instance.OnOpenSkills();
                SkillsDialog dialog = InventoryGui.instance.m_skillsDialog;
                // The row name is the localized prefix with the skill name put in for {0}.
                string name = Core.Loc.T("betrskills.prefix").Replace("{0}", "Blocking");
                GameObject row = dialog.m_elements.Single(e => e.transform.Find("name").GetComponent<TMP_Text>().text == name);
                Assert.Contains("30", row.GetComponent<UITooltip>().m_text);
                // The Blocking row's tooltip states both the 30 health and the 3.4 regen.
                Assert.Contains("3.4", row.GetComponent<UITooltip>().m_text);
                Assert.Empty(Engine.Errors);
            }
            finally
            {
                InventoryGui.instance.Hide();
                Cfg.CaltabexSkills.Value = false;
                skills.m_skillData.Remove(Skills.SkillType.Blocking);
                skills.m_skillData.Remove(Skills.SkillType.Dodge);
                // The frame removes the health bonus before hit points are refilled to the new
                // maximum.
                Engine.Frame();
                Me.m_hitPoints = Me.GetMaxHealth();
            }
        }

        [Fact]
        public void CombatTempoGainsOncePerLandedAttackAndSpeedsUpAttacks()
        {
            ItemDrop.ItemData sword = Give("SwordBronze");
            // The first deer stands one unit ahead of the player.
            Vector3 front = Me.transform.position + Me.transform.forward;
            GameObject deer = Object.Instantiate(Content.Prefabs["Deer"], front, Quaternion.identity);
            // The second deer stands 0.3 units to the side, so one swing reaches both.
            GameObject deer2 = Object.Instantiate(Content.Prefabs["Deer"], front + Me.transform.right * 0.3f, Quaternion.identity);
            // Full stamina so the attack is not refused.
            Me.m_stamina = Me.GetMaxStamina();
            Skills.Skill tempo = Me.GetSkills().GetSkill(AttackSpeed.Skill);
            Cfg.CaltabexSkills.Value = Cfg.CombatTempo.Value = true;
            try
            {
                RightClick(sword);
                Keys.Tap(KeyCode.Mouse0);
                Engine.Frames(60);
                Assert.Equal(965f, deer.GetComponent<Character>().GetHealth());
                // Both deer losing the same amount shows that one swing landed on both.
                Assert.Equal(965f, deer2.GetComponent<Character>().GetHealth());
                // Two hits from one attack still give only one gain of 0.375.
                Assert.Equal(0.375f, tempo.m_accumulator);

                // At level 50 the tempo bonus is 25 %, which shows as animator speed 1.25 while
                // attacking.
                tempo.m_level = 50f;
                Keys.Tap(KeyCode.Mouse0);
                Engine.Frame();
                Assert.Equal(1.25f, Me.GetComponentInChildren<Animator>().speed);
                Engine.Frames(60);
                // When the attack is over, animator speed is back to 1.
                Assert.Equal(1f, Me.GetComponentInChildren<Animator>().speed);

                InventoryGui.instance.Show(null);
                InventoryGui.instance.OnOpenSkills();
                string name = Core.Loc.T("betrskills.prefix").Replace("{0}", Core.Loc.T("betrskills.tempo.name"));
                GameObject row = InventoryGui.instance.m_skillsDialog.m_elements.Single(e => e.transform.Find("name").GetComponent<TMP_Text>().text == name);
                // The tooltip states the same 25 with the localized bonus text.
                Assert.Contains(Core.Loc.T("betrskills.tempo.bonus").Replace("{0}", "25"), row.GetComponent<UITooltip>().m_text);
                Assert.Empty(Engine.Errors);
            }
            finally
            {
                InventoryGui.instance.Hide();
                Object.Destroy(deer);
                Object.Destroy(deer2);
                TakeAway(sword);
                Cfg.CaltabexSkills.Value = Cfg.CombatTempo.Value = false;
                Me.GetSkills().m_skillData.Remove(AttackSpeed.Skill);
                Engine.Frame();
            }
        }

        // Moves a totem into the equipment page's totem cell; returns that page's grid.
        private static InventoryGrid WearTotem()
        {
            ItemDrop.ItemData totem = Give("GoblinTotem");
            InventoryGui.instance.Show(null);
            Engine.Frame();
            InventoryGrid main = InventoryGui.instance.m_playerGrid;
            // The equipment page is found among the active grids by its inventory name.
            InventoryGrid gear = Object.FindObjectsOfType<InventoryGrid>(false).Single(g => g.GetInventory()?.GetName() == "Equipment");
            // A left click on the totem picks it up, and the left click below drops it into cell
            // (1, 3) of the 8-wide equipment grid.
            main.OnLeftClick(main.GetElement(totem.m_gridPos.x, totem.m_gridPos.y, Me.GetInventory().GetWidth()));
            gear.OnLeftClick(gear.GetElement(1, 3, 8));
            Assert.Equal("GoblinTotem", gear.GetInventory().GetItemAt(1, 3)?.m_dropPrefab.name);
            InventoryGui.instance.Hide();
            return gear;
        }

        [Fact]
        public void DeathWithATotemOffersTheGraveAndRisesThereForOneTotem()
        {
            InventoryGrid gear = WearTotem();
            Player dead = Me;
            TombStone grave = null;
            try
            {
                // The death happens away from the origin, so rising at the grave can be told apart
                // by position.
                dead.transform.position = new Vector3(20f, 0f, 30f);
                Die();
                // The grave is matched to the dead player by owner ID.
                grave = Object.FindObjectsOfType<TombStone>(false).Single(t => t.GetOwner() == dead.GetPlayerID());
                GameObject window = GameObject.Find("TortaTra_RiseWindow");
                Assert.True(window.activeSelf);
                // The note states the number of totems the rise costs, here 1.
                Assert.Contains(window.GetComponentsInChildren<TMP_Text>(), t => t.text == Core.Loc.T("rise.note").Replace("{0}", "1"));
                // 600 frames of 0.05 s is 30 s with the window open and no respawn, so the window
                // waits for a choice.
                Engine.Frames(600, 0.05f);
                Assert.Same(dead, Me);

                // The first button chooses the grave; the worn totem is spent at once.
                window.GetComponentsInChildren<UnityEngine.UI.Button>()[0].onClick.Invoke();
                Assert.False(window.activeSelf);
                Assert.Null(gear.GetInventory().GetItemAt(1, 3));
                // 20 s later a new player has spawned at full health, half a unit above the grave.
                Engine.Frames(400, 0.05f);
                Assert.NotSame(dead, Me);
                Assert.False(Me.IsDead());
                Assert.Equal(Me.GetMaxHealth(), Me.GetHealth());
                Assert.Equal(grave.transform.position + Vector3.up * 0.5f, Me.transform.position);
                Assert.Empty(Engine.Errors);
            }
            finally
            {
                // Esc rises at the bed; then the player takes everything back from the grave and walks home.
                if (DeathRespawn.IsVisible) Keys.Tap(KeyCode.Escape);
                // If no button was pressed, waiting lets the normal respawn happen.
                if (Me == dead) Engine.Frames(400, 0.05f);
                // Taking everything back from the grave lets the check after finally see the
                // carried items again.
                if (grave != null) grave.Interact(Me, false, false);
                Unpin();
                Me.transform.position = Vector3.zero;
                Engine.Frame();
            }
            Assert.NotNull(Me.GetInventory().GetItemAt(0, 0));
        }

        [Fact]
        public void OneEscapeOnTheRiseWindowChoosesTheBedAndLeavesTheGameMenuShut()
        {
            WearTotem();
            Player dead = Me;
            TombStone grave = null;
            try
            {
                Die();
                grave = Object.FindObjectsOfType<TombStone>(false).Single(t => t.GetOwner() == dead.GetPlayerID());
                Assert.True(DeathRespawn.IsVisible);
                // A single Escape must both close the window and choose the bed.
                Keys.Tap(KeyCode.Escape);
                Engine.Frame();
                Assert.False(DeathRespawn.IsVisible);
                // The same key press must not also open the game menu.
                Assert.False(Menu.IsVisible());
                Engine.Frames(400, 0.05f);
                Assert.NotSame(dead, Me);
                // Rising at the bed puts the player somewhere other than above the grave.
                Assert.NotEqual(grave.transform.position + Vector3.up * 0.5f, Me.transform.position);
                Assert.False(Menu.IsVisible());
            }
            finally
            {
                if (Me == dead) Engine.Frames(400, 0.05f);
                if (grave != null) grave.Interact(Me, false, false);
                Me.transform.position = Vector3.zero;
                Unpin();
                Engine.Frame();
                Assert.True(UI.ExtraInventory.UseTotem());
            }
        }

        [Fact]
        public void TheGraveHoldsAllThatWasCarried()
        {
            // Eight stacks of five each.
            string[] stacks = { "Wood", "Stone", "Coal", "Resin", "Flint", "Copper", "Tin", "Iron" };
            foreach (string prefab in stacks) Give(prefab, 5);
            Player dead = Me;
            TombStone grave = null;
            try
            {
                Die();
                grave = Object.FindObjectsOfType<TombStone>(false).Single(t => t.GetOwner() == dead.GetPlayerID());
                Engine.Frames(400, 0.05f);
                Assert.NotSame(dead, Me);
                // The new player starts with nothing until the grave is looted.
                Assert.Equal(0, Me.GetInventory().NrOfItems());
                Assert.True(grave.Interact(Me, false, false));
                Engine.Frame();
                Assert.All(stacks, prefab => Assert.Equal(5, Carried(prefab)));
                // The hammer carried before the death comes back with the stacks.
                Assert.Equal(1, Carried("Hammer"));
                Assert.Empty(Engine.Errors);
            }
            finally
            {
                // The grave may still exist if the interaction failed, so it is removed directly.
                if (grave != null) Object.Destroy(grave.gameObject);
                Unpin();
                Empty(Me.GetInventory());
                Engine.Frame();
            }
        }
    }
}
