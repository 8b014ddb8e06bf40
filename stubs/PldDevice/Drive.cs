// Stand-in for the drive firmware: the binary drive protocol (the PLDCommands frames that
// PldConfigurator.Core's PldDriver sends): variable names, values, single get/set, motor profiles,
// memory banks and the graph stream. Variables live in memory, so a set changes the next poll.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using PldConfigurator.Core.Constants;
using PldConfigurator.Shared.Enums;
using ZennoRix.Devices;

namespace PldDevice
{
    public partial class StandInDevice
    {
        /// <summary>One drive variable; Raw is the fixed-point value, Value = Raw / 2^Q.</summary>
        public sealed class DriveVariable
        {
            public string Name;
            public byte Q;
            public int Min, Max, Raw;
            public bool ReadOnly;
            public double Value => Raw / Math.Pow(2, Q);
            public void Set(double value) => Raw = (int)Math.Round(value * Math.Pow(2, Q));
        }

        /// <summary>The float variables (type v; 32-bit fixed point), index = position.</summary>
        public List<DriveVariable> Variables { get; } = new List<DriveVariable>
        {
            new DriveVariable { Name = "VAR_DRV_INT_ENABLE", Max = 1 },
            new DriveVariable { Name = "VAR_DRV_INT_GRAPH_ENABLE", Max = 1 },
            new DriveVariable { Name = "VAR_DRV_INT_GRAPH_DATA", Max = 0xFFFF },
            new DriveVariable { Name = "SPEED", Q = 8, Min = -100 << 8, Max = 100 << 8, Raw = 1 << 8 },
            new DriveVariable { Name = "TEMPERATURE", Q = 8, Max = 150 << 8, Raw = 25 << 8, ReadOnly = true },
            new DriveVariable { Name = "VAR_DRV_INT_ERROR_CODE", Max = 0xFF, ReadOnly = true },
            new DriveVariable { Name = "VAR_DRV_INT_MOVE_START", Max = 1 },
            new DriveVariable { Name = "VAR_DRV_INT_RESET_ERROR", Max = 1 },
            new DriveVariable { Name = "VAR_DRV_INT_IMPULSE_IN", Max = 0xFFFF },
        };

        /// <summary>The integer variables (type x; 16 bits), index = position.</summary>
        public List<DriveVariable> IntVariables { get; } = new List<DriveVariable>
        {
            new DriveVariable { Name = "ACCEL", Min = -1000, Max = 1000, Raw = 10 },
            new DriveVariable { Name = "POLES", Min = 2, Max = 24, Raw = 8 },
        };

        /// <summary>The motor profiles (type r): name and the values a restore sets, by variable name.</summary>
        public List<KeyValuePair<string, Dictionary<string, double>>> Profiles { get; } = new List<KeyValuePair<string, Dictionary<string, double>>>
        {
            new KeyValuePair<string, Dictionary<string, double>>("Default", new Dictionary<string, double> { { "SPEED", 1 }, { "ACCEL", 10 } }),
            new KeyValuePair<string, Dictionary<string, double>>("Fast", new Dictionary<string, double> { { "SPEED", 10 }, { "ACCEL", 100 } }),
        };

        /// <summary>Saved memory banks: the raw values of Variables, then IntVariables.</summary>
        public Dictionary<byte, int[]> MemoryBanks { get; } = new Dictionary<byte, int[]>();

        private int streamCount;

        /// <summary>Drive commands received (discovery frames not counted).</summary>
        public int DriveCommandCount { get; private set; }

        partial void OnDriveCommand(byte command, byte[] frame, ref byte[] replyPayloadOrNull)
        {
            DriveCommandCount++;
            int at = DiscoveryUART.CommandOffset + 1;
            byte index = frame.Length > at + 2 ? frame[at] : (byte)0;
            switch ((PLDCommands)command)
            {
                case PLDCommands.CMD_GET_ALL_VAR_NAMES:
                    replyPayloadOrNull = Names(Variables.Select(v => v.Name));
                    break;
                case PLDCommands.CMD_GET_ALL_VAR_INT_NAMES:
                    replyPayloadOrNull = Names(IntVariables.Select(v => v.Name));
                    break;
                case PLDCommands.CMD_GET_ALL_MOTOR_PROFILE_NAMES:
                    replyPayloadOrNull = Names(Profiles.Select(p => p.Key));
                    break;
                case PLDCommands.CMD_GET_VAR_INT_NAME:
                    replyPayloadOrNull = new byte[] { index }.Concat(Names(new[] { IntVariables[index].Name }).Skip(1)).ToArray();
                    break;
                case PLDCommands.CMD_GET_ALL_VAR_VALUES:
                    if (Variables.Exists(v => v.Name == "VAR_DRV_INT_GRAPH_ENABLE" && v.Raw != 0))
                        SendFrame((byte)PLDCommands.CMD_STREAM_DATA, StreamData());
                    replyPayloadOrNull = Variables.SelectMany(v => new[] { v.Q }.Concat(Be32(v.Min)).Concat(Be32(v.Max))
                        .Concat(Be32(v.Raw)).Concat(new[] { (byte)(v.ReadOnly ? 1 : 0) })).ToArray();
                    break;
                case PLDCommands.CMD_GET_ALL_VAR_INT_VALUES:
                    replyPayloadOrNull = IntVariables.SelectMany(v => Be16(v.Min).Concat(Be16(v.Max)).Concat(Be16(v.Raw))
                        .Concat(new[] { (byte)(v.ReadOnly ? 1 : 0) })).ToArray();
                    break;
                case PLDCommands.CMD_SET_VAR:
                    if (!Variables[index].ReadOnly)
                        Variables[index].Raw = frame[at + 1] << 24 | frame[at + 2] << 16 | frame[at + 3] << 8 | frame[at + 4];
                    goto case PLDCommands.CMD_GET_VAR;
                case PLDCommands.CMD_GET_VAR:
                    replyPayloadOrNull = new[] { index, Variables[index].Q }.Concat(Be32(Variables[index].Raw)).ToArray();
                    break;
                case PLDCommands.CMD_SET_VAR_INT:
                    if (!IntVariables[index].ReadOnly)
                        IntVariables[index].Raw = (short)(frame[at + 1] << 8 | frame[at + 2]);
                    goto case PLDCommands.CMD_GET_VAR_INT;
                case PLDCommands.CMD_GET_VAR_INT:
                    replyPayloadOrNull = new[] { index }.Concat(Be16(IntVariables[index].Raw)).ToArray();
                    break;
                case PLDCommands.CMD_RESTORE_MOTOR_PROFILE:
                    RestoreProfile(index);
                    replyPayloadOrNull = new[] { index };
                    break;
                case PLDCommands.CMD_SAVE_MOTOR_PROFILE:
                    MemoryBanks[index] = Variables.Concat(IntVariables).Select(v => v.Raw).ToArray();
                    replyPayloadOrNull = new[] { index };
                    break;
                case PLDCommands.CMD_LOAD_MOTOR_PROFILE:
                    LoadBank(index);
                    replyPayloadOrNull = new[] { index };
                    break;
            }
        }

        private void RestoreProfile(int index)
        {
            foreach (var v in Variables.Concat(IntVariables))
                if (Profiles[index].Value.TryGetValue(v.Name, out double value))
                    v.Set(value);
        }

        private void LoadBank(byte bank)
        {
            if (!MemoryBanks.TryGetValue(bank, out int[] raw))
                return;
            var all = Variables.Concat(IntVariables).ToList();
            for (int i = 0; i < all.Count; i++)
                all[i].Raw = raw[i];
        }

        /// <summary>
        /// A stream frame: the 16-bit mask of VAR_DRV_INT_GRAPH_DATA, then one signed 32-bit sample per
        /// enabled channel, in the order the core's processor decodes them, with the core's Q sizes.
        /// The samples step through 0..9.9.
        /// </summary>
        private byte[] StreamData()
        {
            var mask = (PLDGraphDataType)(ushort)Variables.Find(v => v.Name == "VAR_DRV_INT_GRAPH_DATA").Raw;
            double sample = streamCount++ % 100 / 10.0;
            var data = new List<byte> { (byte)((int)mask >> 8), (byte)mask };
            foreach (PLDGraphDataType t in GraphOrder.Where(t => mask.HasFlag(t)))
            {
                bool position = t == PLDGraphDataType.DATA_POSITION_T || t == PLDGraphDataType.DATA_POSITION_V || t == PLDGraphDataType.DATA_POSITION_X;
                data.AddRange(Be32((int)(sample * Math.Pow(2, position ? PldConstants.DataPositionTXVqSize : PldConstants.GraphDataQSize))));
            }
            return data.ToArray();
        }

        /// <summary>The channel order of the core's processor (its private set), read from the assembly.</summary>
        private static readonly IEnumerable<PLDGraphDataType> GraphOrder = GetGraphOrder();

        private static IEnumerable<PLDGraphDataType> GetGraphOrder()
        {
            Type processor = typeof(PldConstants).Assembly.GetType("PldConfigurator.Core.Processors.PldCommunicationProcessor");
            return ((IEnumerable<PLDGraphDataType>)processor.GetField("_hashSetOfAllPldGraphDataTypes",
                System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                .GetValue(Activator.CreateInstance(processor))).ToList();
        }

        /// <summary>Name list: per entry its index, its length and its ASCII bytes.</summary>
        private static byte[] Names(IEnumerable<string> names) =>
            names.SelectMany((n, i) => new[] { (byte)i, (byte)n.Length }.Concat(Encoding.ASCII.GetBytes(n))).ToArray();

        private static byte[] Be32(int v) => new[] { (byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v };

        private static byte[] Be16(int v) => new[] { (byte)(v >> 8), (byte)v };
    }
}
