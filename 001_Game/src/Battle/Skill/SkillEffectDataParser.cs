/*
 * Turns a skill's effect text into a list of SkillEffectData objects, one per command. The text is
 * cut into commands on ASCII or full-width semicolons, and each command is read as "Type: p1, p2,
 * ...". The type is matched against a fixed set of names, and the comma-separated parameters are
 * parsed with invariant culture into ints, floats, percents or enum values. Any wrong parameter
 * count, bad value or unknown type throws FormatException naming the skill ID and command, so one
 * bad command fails the whole string instead of being skipped.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;

namespace Game.Battle.Skill
{
    public static class SkillEffectDataParser
    {
        /// <summary>
        /// Returns the effects in command order, for example "ModifyDice: 2; None" gives a
        /// ModifyDice(2) entry followed by a None entry, while null, empty or whitespace-only input
        /// gives an empty list.
        /// </summary>
        public static List<SkillEffectData> Parse(string skillID, string value)
        {
            List<SkillEffectData> result = new List<SkillEffectData>();
            if (string.IsNullOrWhiteSpace(value))
            {
                return result;
            }

            // RemoveEmptyEntries drops the gap in ";;" but keeps a segment of only spaces, which
            // the trim and check below then skip.
            string[] commands = value.Split(new[] { ';', '；' }, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < commands.Length; i++)
            {
                string command = commands[i].Trim();
                if (string.IsNullOrEmpty(command))
                {
                    continue;
                }

                result.Add(ParseCommand(skillID, command));
            }

            return result;
        }

        private static SkillEffectData ParseCommand(string skillID, string command)
        {
            // Only the first colon separates type from parameters, so any later colons stay inside
            // the parameter text; with no colon the whole command is the type and there are no
            // parameters.
            int separatorIndex = command.IndexOf(':');
            string type = separatorIndex < 0 ? command.Trim() : command.Substring(0, separatorIndex).Trim();
            string parameterText = separatorIndex < 0 ? "" : command.Substring(separatorIndex + 1).Trim();
            string[] parameters = SplitParameters(parameterText);

            // None has no count check, so any parameters given to it are ignored.
            if (EqualsIgnoreCase(type, "None"))
            {
                return new NoneSkillEffectData();
            }

            if (EqualsIgnoreCase(type, "ModifyDice"))
            {
                RequireParameterCount(skillID, command, parameters, 1);
                return new ModifyDiceSkillEffectData(ParseInt(skillID, command, parameters[0]));
            }

            if (EqualsIgnoreCase(type, "Damage"))
            {
                // Damage takes two or three parameters, and the element falls back to
                // ElementType.None when the third is left out.
                if (parameters.Length != 2 && parameters.Length != 3)
                {
                    throw CreateParameterCountException(skillID, command, "2 or 3", parameters.Length);
                }

                float powerFactor = ParseFloat(skillID, command, parameters[0]);
                AttackType attackType = ParseEnum<AttackType>(skillID, command, parameters[1]);
                ElementType elementType = parameters.Length >= 3
                    ? ParseEnum<ElementType>(skillID, command, parameters[2])
                    : ElementType.None;
                return new DamageSkillEffectData(powerFactor, attackType, elementType);
            }

            if (EqualsIgnoreCase(type, "Heal"))
            {
                RequireParameterCount(skillID, command, parameters, 2);
                return new HealSkillEffectData(
                    ParseFloat(skillID, command, parameters[0]),
                    ParseEnum<AttackType>(skillID, command, parameters[1]));
            }

            if (EqualsIgnoreCase(type, "Revive"))
            {
                RequireParameterCount(skillID, command, parameters, 1);
                return new ReviveSkillEffectData(ParseFloat(skillID, command, parameters[0]));
            }

            if (EqualsIgnoreCase(type, "Charge"))
            {
                RequireParameterCount(skillID, command, parameters, 2);
                return new ChargeSkillEffectData(
                    ParseEnum<SkillChargeType>(skillID, command, parameters[0]),
                    ParseFloat(skillID, command, parameters[1]));
            }

            // The name is matched without regard to case, and a second fixed alias is also
            // accepted but compared exactly.
            if (EqualsIgnoreCase(type, "StatusAilment") || string.Equals(type, "状態異常", StringComparison.Ordinal))
            {
                RequireParameterCount(skillID, command, parameters, 3);
                Game.Battle.StatusAilment.StatusAilmentType ailmentType = ParseEnum<Game.Battle.StatusAilment.StatusAilmentType>(skillID, command, parameters[0]);
                // The ailment type must be parsed and checked against None before the rate and
                // duration are parsed, so an ailment of None is rejected even when the other
                // values are valid.
                if (ailmentType == Game.Battle.StatusAilment.StatusAilmentType.None)
                {
                    throw new FormatException("StatusAilment type cannot be None. SkillID: " + skillID + ", Command: " + command);
                }
                int successRatePercent = ParsePercent(skillID, command, parameters[1]);
                int duration = ParseInt(skillID, command, parameters[2]);
                // A duration of 0 or below is rejected, so only positive durations reach the
                // effect data.
                if (duration <= 0)
                {
                    throw new FormatException(
                        "StatusAilment duration must be greater than zero. SkillID: " + skillID
                        + ", Command: " + command + ", Value: " + parameters[2]);
                }

                return new StatusAilmentSkillEffectData(ailmentType, successRatePercent, duration);
            }

            throw new FormatException("Unknown skill effect command. SkillID: " + skillID + ", Command: " + command);
        }

        private static string[] SplitParameters(string value)
        {
            // Whitespace-only text gives zero parameters, whereas "a,,b" gives an empty middle
            // entry that then fails in its own parser.
            if (string.IsNullOrWhiteSpace(value))
            {
                return Array.Empty<string>();
            }

            string[] parameters = value.Split(',');
            for (int i = 0; i < parameters.Length; i++)
            {
                parameters[i] = parameters[i].Trim();
            }

            return parameters;
        }

        private static void RequireParameterCount(
            string skillID,
            string command,
            string[] parameters,
            int expectedCount)
        {
            if (parameters.Length != expectedCount)
            {
                throw CreateParameterCountException(
                    skillID,
                    command,
                    expectedCount.ToString(CultureInfo.InvariantCulture),
                    parameters.Length);
            }
        }

        /// <summary>
        /// The expected count is a string so that a range such as "2 or 3" can be reported as well
        /// as a single number.
        /// </summary>
        private static Exception CreateParameterCountException(
            string skillID,
            string command,
            string expectedCount,
            int actualCount)
        {
            return new FormatException(
                $"Invalid skill effect parameter count. SkillID: {skillID}, Command: {command}, Expected: {expectedCount}, Actual: {actualCount}");
        }

        private static int ParseInt(string skillID, string command, string value)
        {
            // NumberStyles.Integer allows surrounding whitespace and a leading sign, and a value
            // outside the int range fails TryParse and throws.
            if (int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int result))
            {
                return result;
            }

            throw new FormatException("Invalid int parameter. SkillID: " + skillID + ", Command: " + command + ", Value: " + value);
        }

        private static int ParsePercent(string skillID, string command, string value)
        {
            // A rate needs an ASCII or full-width percent sign at the end with at least one
            // character before it, so "%" alone is rejected.
            string rate = value?.Trim() ?? "";
            if (rate.Length <= 1 || (rate[rate.Length - 1] != '%' && rate[rate.Length - 1] != '％'))
            {
                throw new FormatException(
                    "Invalid percent parameter. SkillID: " + skillID
                    + ", Command: " + command + ", Value: " + value + ", Expected: 1%-100%");
            }

            // The number before the sign must be a whole number from 1 to 100 and is returned as
            // is, so "30%" gives 30, while "0%", "101%" and "2.5%" all throw.
            if (!int.TryParse(
                    rate.Substring(0, rate.Length - 1).Trim(),
                    NumberStyles.Integer,
                    CultureInfo.InvariantCulture,
                    out int result)
                || result < 1
                || result > 100)
            {
                throw new FormatException(
                    "Invalid percent parameter. SkillID: " + skillID
                    + ", Command: " + command + ", Value: " + value + ", Expected: 1%-100%");
            }

            return result;
        }

        private static float ParseFloat(string skillID, string command, string value)
        {
            // Invariant culture means the decimal separator is always a dot, and
            // NumberStyles.Float allows an exponent such as "1e2" but no thousands separators.
            if (float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out float result))
            {
                return result;
            }

            throw new FormatException("Invalid float parameter. SkillID: " + skillID + ", Command: " + command + ", Value: " + value);
        }

        private static TEnum ParseEnum<TEnum>(string skillID, string command, string value) where TEnum : struct, Enum
        {
            // Names match without regard to case, and TryParse also accepts numeric text such as
            // "99", which IsDefined rejects unless a member has that value.
            if (Enum.TryParse<TEnum>(value, true, out TEnum result) && Enum.IsDefined(typeof(TEnum), result))
            {
                return result;
            }

            throw new FormatException("Invalid " + typeof(TEnum).Name + " parameter. SkillID: " + skillID + ", Command: " + command + ", Value: " + value);
        }

        private static bool EqualsIgnoreCase(string a, string b)
        {
            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }
    }
}
