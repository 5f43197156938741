/*
 * Registers the mod's config entries with the Risk of Options settings menu, in input, display,
 * voting and soft-reserve groups. Each entry is wrapped in the option type matching its value, and
 * sliders take their upper bounds from the LootVoteConfig maximum constants so the menu never
 * offers a value above them.
 */
using RiskOfOptions;
using RiskOfOptions.Options;
using RiskOfOptions.OptionConfigs;
using System.Runtime.CompilerServices;

namespace LootVote
{
    internal static class RiskOfOptionsCompat
    {
        /// <summary>
        /// Plugin identifier of Risk of Options, available for checking that it is loaded before
        /// Init is called.
        /// </summary>
        public const string PluginGuid = "com.rune580.riskofoptions";

        /// <summary>
        /// Without inlining, the RiskOfOptions types are only resolved when this method actually
        /// runs, so the rest of the mod can load without that assembly.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining | MethodImplOptions.NoOptimization)]
        public static void Init()
        {
            // The description warns that gameplay settings act only for the host, since the vote
            // logic runs only where NetworkServer.active is true.
            ModSettingsManager.SetModDescription("Players vote on who gets each item. Gameplay settings only take effect for the host.");

            // Input
            ModSettingsManager.AddOption(new KeyBindOption(LootVoteConfig.OpenVoteKey));
            ModSettingsManager.AddOption(new CheckBoxOption(LootVoteConfig.NumberKeyVoting));

            // Display
            ModSettingsManager.AddOption(new CheckBoxOption(LootVoteConfig.ShowItemCounts));
            ModSettingsManager.AddOption(new KeyBindOption(LootVoteConfig.SkipVoteKey));
            ModSettingsManager.AddOption(new KeyBindOption(LootVoteConfig.DeclineKey));
            ModSettingsManager.AddOption(new CheckBoxOption(LootVoteConfig.UseSteamAvatars));
            ModSettingsManager.AddOption(new CheckBoxOption(LootVoteConfig.MinimiseAfterVoting));
            // Quarter-second steps from 0 up to MaxMinimiseDelaySeconds.
            var minimiseDelaySliderConfig = new StepSliderConfig { min = 0, max = LootVoteConfig.MaxMinimiseDelaySeconds, increment = 0.25f };
            ModSettingsManager.AddOption(new StepSliderOption(LootVoteConfig.MinimiseDelaySeconds, minimiseDelaySliderConfig));

            // What gets voted on
            ModSettingsManager.AddOption(new ChoiceOption(LootVoteConfig.TieBreak));
            // Whole-second sliders from 0; the timer and the final countdown each have their own
            // maximum.
            var voteTimerSliderConfig = new IntSliderConfig { min = 0, max = LootVoteConfig.MaxVoteTimerSeconds };
            ModSettingsManager.AddOption(new IntSliderOption(LootVoteConfig.VoteTimerSeconds, voteTimerSliderConfig));
            var countdownSliderConfig = new IntSliderConfig { min = 0, max = LootVoteConfig.MaxFinalCountdownSeconds };
            ModSettingsManager.AddOption(new IntSliderOption(LootVoteConfig.FinalCountdownSeconds, countdownSliderConfig));
            // Every boolean gameplay toggle gets a plain checkbox, shown in this array's order.
            foreach (var toggle in new[]
            {
                LootVoteConfig.White, LootVoteConfig.Green, LootVoteConfig.Red, LootVoteConfig.Boss, LootVoteConfig.Lunar,
                LootVoteConfig.Void, LootVoteConfig.Equipment, LootVoteConfig.LunarEquipment, LootVoteConfig.OtherTiers,
                LootVoteConfig.ExemptPrintersAndCauldrons, LootVoteConfig.ExemptScrappers, LootVoteConfig.ExemptLunarPurchases,
                LootVoteConfig.ExemptPickerDrops, LootVoteConfig.ExemptWanderingChef, LootVoteConfig.SplitTeleporterDrops,
                LootVoteConfig.VoidNeedsSelfVote, LootVoteConfig.LunarNeedsSelfVote, LootVoteConfig.EquipmentNeedsSelfVote,
                LootVoteConfig.SoloTestMode
            })
            {
                ModSettingsManager.AddOption(new CheckBoxOption(toggle));
            }

            // Soft reserve
            var reserveSliderConfig = new IntSliderConfig { min = 0, max = LootVoteConfig.MaxSoftReserveSlots };
            // Slots run from 0 up to MaxSoftReserveSlots.
            ModSettingsManager.AddOption(new IntSliderOption(LootVoteConfig.SoftReserveSlots, reserveSliderConfig));
        }
    }
}
