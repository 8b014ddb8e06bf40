// Stand-in for the drive firmware: the text drive protocol (the 19200 console of PldConfigurator.Core's
// UartDeviceLink), with the command strings of PldConstants and the same variables as Drive.cs.
// A variable answers as "v 3 RW SPEED = 2.5", a motor profile as "r 0 Default", each line ended by CR LF.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using PldConfigurator.Core.Constants;
using PldConfigurator.Shared.Enums;

namespace PldDevice
{
    public partial class StandInDevice
    {
        /// <summary>Command word (the first word of each PldConstants command string) to command.</summary>
        private static readonly Dictionary<string, PLDCommands> TextCommands = new Dictionary<string, PLDCommands>
        {
            { Word(PldConstants.CommandGetVar), PLDCommands.CMD_GET_VAR },
            { Word(PldConstants.CommandSetVar), PLDCommands.CMD_SET_VAR },
            { Word(PldConstants.CommandGetVarInt), PLDCommands.CMD_GET_VAR_INT },
            { Word(PldConstants.CommandSetVarInt), PLDCommands.CMD_SET_VAR_INT },
            { Word(PldConstants.CommandGetVarIntName), PLDCommands.CMD_GET_VAR_INT_NAME },
            { Word(PldConstants.CommandSaveMotorProfile), PLDCommands.CMD_SAVE_MOTOR_PROFILE },
            { Word(PldConstants.CommandRestoreMotorProfile), PLDCommands.CMD_RESTORE_MOTOR_PROFILE },
            { Word(PldConstants.CommandLoadMotorProfile), PLDCommands.CMD_LOAD_MOTOR_PROFILE },
            { Word(PldConstants.CommandGetAllMotorProfileNames), PLDCommands.CMD_GET_ALL_MOTOR_PROFILE_NAMES },
            { Word(PldConstants.CommandGetAllVarNames), PLDCommands.CMD_GET_ALL_VAR_NAMES },
            { Word(PldConstants.CommandGetAllVarIntNames), PLDCommands.CMD_GET_ALL_VAR_INT_NAMES },
            { Word(PldConstants.CommandGetAllVarValues), PLDCommands.CMD_GET_ALL_VAR_VALUES },
            { Word(PldConstants.CommandGetAllVarIntValues), PLDCommands.CMD_GET_ALL_VAR_INT_VALUES },
            { Word(PldConstants.CommandStreamData), PLDCommands.CMD_STREAM_DATA },
            { Word(PldConstants.CommandBootloader), PLDCommands.CMD_BOOTLOADER },
        };

        private static string Word(string command) => command.Trim().Split(' ')[0];

        partial void HandleText()
        {
            int end;
            while (Mode == DeviceMode.Text && (end = Input.IndexOf((byte)'\n')) >= 0)
            {
                string[] words = Encoding.ASCII.GetString(Input.GetRange(0, end).ToArray()).Trim()
                    .Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                Input.RemoveRange(0, end + 1);
                if (words.Length == 0 || !TextCommands.TryGetValue(words[0], out PLDCommands command))
                    continue;
                int index = words.Length > 1 ? int.Parse(words[1], CultureInfo.InvariantCulture) : 0;
                double value = words.Length > 2 ? double.Parse(words[2], CultureInfo.InvariantCulture) : 0;
                var reply = new StringBuilder();
                switch (command)
                {
                    case PLDCommands.CMD_GET_ALL_VAR_NAMES:
                    case PLDCommands.CMD_GET_ALL_VAR_VALUES:
                        for (int i = 0; i < Variables.Count; i++)
                            reply.Append(Line("v", i, Variables[i]));
                        break;
                    case PLDCommands.CMD_GET_ALL_VAR_INT_NAMES:
                    case PLDCommands.CMD_GET_ALL_VAR_INT_VALUES:
                        for (int i = 0; i < IntVariables.Count; i++)
                            reply.Append(Line("x", i, IntVariables[i]));
                        break;
                    case PLDCommands.CMD_GET_ALL_MOTOR_PROFILE_NAMES:
                        for (int i = 0; i < Profiles.Count; i++)
                            reply.Append("r " + i + " " + Profiles[i].Key + "\r\n");
                        break;
                    case PLDCommands.CMD_SET_VAR:
                        if (!Variables[index].ReadOnly)
                            Variables[index].Set(value);
                        goto case PLDCommands.CMD_GET_VAR;
                    case PLDCommands.CMD_GET_VAR:
                        reply.Append(Line("v", index, Variables[index]));
                        break;
                    case PLDCommands.CMD_SET_VAR_INT:
                        if (!IntVariables[index].ReadOnly)
                            IntVariables[index].Set(value);
                        goto case PLDCommands.CMD_GET_VAR_INT;
                    case PLDCommands.CMD_GET_VAR_INT:
                    case PLDCommands.CMD_GET_VAR_INT_NAME:
                        reply.Append(Line("x", index, IntVariables[index]));
                        break;
                    case PLDCommands.CMD_SAVE_MOTOR_PROFILE:
                        MemoryBanks[(byte)index] = Variables.Concat(IntVariables).Select(v => v.Raw).ToArray();
                        break;
                    case PLDCommands.CMD_LOAD_MOTOR_PROFILE:
                        LoadBank((byte)index);
                        break;
                    case PLDCommands.CMD_RESTORE_MOTOR_PROFILE:
                        RestoreProfile(index);
                        break;
                    case PLDCommands.CMD_BOOTLOADER:
                        Mode = DeviceMode.Bootloader;
                        break;
                }
                if (reply.Length > 0)
                    Send(Encoding.ASCII.GetBytes(reply.ToString()));
            }
        }

        private static string Line(string type, int index, DriveVariable v) =>
            type + " " + index + " " + (v.ReadOnly ? "RO" : "RW") + " " + v.Name + " = " + v.Value.ToString("R", CultureInfo.InvariantCulture) + "\r\n";
    }
}
