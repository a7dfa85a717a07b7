/*
 * Moves controller settings to and from a text file by reflecting over the public instance fields
 * of SmcSettings. Fields are saved and loaded by name, without a list kept here. save writes a
 * header and a product and firmware comment, then one line per primitive or enum field, and one
 * dotted line per member of each other field. load starts from the product's defaults and checks
 * the header. It then assigns each recognised line and collects warnings for lines it skips.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;

namespace Pololu.SimpleMotorController
{
    /// <summary>
    /// Reads and writes settings as plain text: a header line, then one "name value" line for
    /// every setting, e.g. "forwardLimits.maxSpeed 3200".  Lines starting with # are comments.
    /// </summary>
    public static class SettingsFile
    {
        const string header = "# Simple Motor Controller settings file";
        /// <summary>
        /// Only public instance fields take part. Properties and static members are neither saved
        /// nor loaded.
        /// </summary>
        const BindingFlags instanceFields = BindingFlags.Public | BindingFlags.Instance;

        public static void save(SmcSettings settings, StreamWriter sw, Smc device)
        {
            sw.WriteLine(header);
            // The firmware version is read from the device over USB, so save needs a connected
            // controller.
            sw.WriteLine("# Saved from product 0x" + device.productId.ToString("X4") +
                " with firmware version " + device.getFirmwareVersionString() + ".");
            foreach (FieldInfo field in typeof(SmcSettings).GetFields(instanceFields))
            {
                object value = field.GetValue(settings);
                // Nested types are expanded one level only, and all their public instance members
                // are written.
                if (field.FieldType.IsPrimitive || field.FieldType.IsEnum)
                    sw.WriteLine(field.Name + " " + Convert.ToString(value, CultureInfo.InvariantCulture));
                else
                    foreach (FieldInfo member in field.FieldType.GetFields(instanceFields))
                        sw.WriteLine(field.Name + "." + member.Name + " " +
                            Convert.ToString(member.GetValue(value), CultureInfo.InvariantCulture));
            }
        }

        /// <summary>
        /// Settings not in the file keep the model's defaults.  An unknown setting or a value that
        /// can't be taken adds a warning; a file that is not a settings file throws.
        /// </summary>
        public static SmcSettings load(StreamReader sr, List<string> warnings, ushort productId)
        {
            SmcSettings settings = new SmcSettings(productId);
            // The first line must equal the header exactly, untrimmed, before any setting is read.
            if (sr.ReadLine() != header)
                throw new Exception("This is not a settings file: its first line is not \"" + header + "\".");

            string line;
            int lineNumber = 1;
            while ((line = sr.ReadLine()) != null)
            {
                lineNumber++;
                line = line.Trim();
                if (line == "" || line.StartsWith("#")) continue;

                // Splits at the first space or tab only. The value keeps any further text and is
                // trimmed before parsing. Example: "forwardLimits.maxSpeed 3200" gives the name
                // forwardLimits.maxSpeed and the value 3200.
                string[] parts = line.Split(new char[] { ' ', '\t' }, 2);
                if (parts.Length != 2)
                    throw new Exception("Line " + lineNumber + " has no value: \"" + line + "\".");

                string[] names = parts[0].Split('.');
                FieldInfo field = typeof(SmcSettings).GetField(names[0], instanceFields);
                FieldInfo member = (field != null && names.Length == 2) ? field.FieldType.GetField(names[1], instanceFields) : null;
                FieldInfo target = names.Length == 1 ? field : member;
                // These lines are warned about and skipped: a name with more than one dot, a
                // missing field or member, or the bare name of a nested field such as rc1.
                if (target == null || names.Length > 2 || !(target.FieldType.IsPrimitive || target.FieldType.IsEnum))
                {
                    warnings.Add("Line " + lineNumber + ": the unknown setting \"" + parts[0] + "\" was ignored.");
                    continue;
                }

                object value;
                try
                {
                    value = parse(target.FieldType, parts[1].Trim());
                }
                catch (Exception)
                {
                    warnings.Add("Line " + lineNumber + ": \"" + parts[1].Trim() + "\" is not a valid value for " +
                        parts[0] + ", so the default was kept.");
                    continue;
                }

                if (target == field)
                {
                    field.SetValue(settings, value);
                }
                else
                {
                    // The motor limits are a struct, so the boxed copy is written back.
                    object owner = field.GetValue(settings);
                    member.SetValue(owner, value);
                    field.SetValue(settings, owner);
                }
            }
            return settings;
        }

        static object parse(Type type, string text)
        {
            // Invariant culture matches what save writes. For bools, ChangeType accepts the True
            // and False that Convert.ToString produces. A number too large for the field throws,
            // and load turns that into a warning.
            if (!type.IsEnum)
                return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
            // Enum.Parse also accepts numbers, so IsDefined rejects a number that names no member.
            // load turns the FormatException into a warning.
            object value = Enum.Parse(type, text);
            if (!Enum.IsDefined(type, value))
                throw new FormatException();
            return value;
        }
    }
}
