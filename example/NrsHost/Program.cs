/*
 * Runs the driver end to end against a simulated processor, or packs DSP images into a resources
 * file. In pack mode, Main hands the image folder and output path to NRDriver.WriteResourceFile.
 * Otherwise it parses the processor type and creates the driver through its factory on an
 * InvokeQueueThread, then connects it. It starts from the driver's default parameters and applies
 * each command-line setting through Apply. It writes the result with SetParams, reads it back with
 * ReadProgram, and Print formats the program that came back. Exit code 0 means success and 2 means
 * a usage error.
 */
using System;
using System.Linq;
using System.Resources;
using MelneTia.Components.AuditoryHardware;
using MelneTia.Components.AuditoryHardware.Nrs;
using MelneTia.Components.Core;

namespace NrsHost
{
    /// <summary>
    /// Does the fitting program's part: loads the NRS driver through its factory, connects it to a simulated
    /// processor, writes a program and prints the program as read back from the processor.
    /// </summary>
    public static class Program
    {
        private const string Usage =
            "usage: NrsHost <ProcessorType> [m=<level>] [t=<level>] [off=<channel>,...] [nr=on|off] [phantom=on|off] [lowpower=on|off]\n" +
            "       NrsHost pack <imageFolder> <out.resources>";

        public static int Main(string[] args)
        {
            try
            {
                // Pack mode needs exactly three arguments; "pack" with any other count goes on to
                // the processor-type check.
                if (args.Length == 3 && args[0] == "pack")
                {
                    NRDriver.WriteResourceFile(args[1], new ResourceWriter(args[2]));
                    Console.WriteLine("Wrote " + args[2]);
                    return 0;
                }
                ProcessorType processorType;
                // Enum.TryParse also accepts numeric text such as "99", which gives a value that
                // names no member, so IsDefined rejects it.
                if (args.Length == 0 || !Enum.TryParse(args[0], out processorType) || !Enum.IsDefined(typeof(ProcessorType), processorType))
                    return Fail("unknown processor type");

                // The factory returns a DspDriverBase; the cast throws InvalidCastException, which
                // the catch below does not handle, if it returns another driver type.
                var driver = (NRDriver)new NRDriverFactory().CreateDspDriver("NRS", new InvokeQueueThread());
                driver.Connect(new SimulatedProcessor(processorType));
                var parameters = (NRStrategyParams)driver.GetDefaultParams();
                // Settings apply in the order given, so a later one overrides an earlier one:
                // "m=200 m=300" leaves 300. The first bad setting aborts before SetParams, so
                // nothing is written.
                foreach (var setting in args.Skip(1))
                    if (!Apply(parameters, setting))
                        return Fail("bad setting " + setting);

                driver.SetParams(parameters);
                // The printout shows the program read back after the write, not the local
                // parameters object.
                Print(driver, (NRStrategyParams)driver.ReadProgram(), processorType);
                return 0;
            }
            catch (Exception ex) when (ex is FormatException || ex is OverflowException)
            {
                return Fail(ex.Message);
            }
        }

        private static int Fail(string why)
        {
            Console.Error.WriteLine(why);
            Console.Error.WriteLine(Usage);
            return 2;
        }

        /// <summary>
        /// Changes the parameters for one "name=value" setting and returns false for an unknown
        /// name or malformed value. The m, t and off settings act only on the first
        /// OriginalChannelCount channels. phantom acts on the channel at index
        /// OriginalChannelCount.
        /// </summary>
        private static bool Apply(NRStrategyParams parameters, string setting)
        {
            var parts = setting.Split('=');
            // "m=1=2" splits into three parts and is rejected; "m=" keeps an empty value, which
            // short.Parse turns into a FormatException.
            if (parts.Length != 2)
                return false;
            var value = parts[1];
            var electrodes = parameters.Channels.Take(StrategyChannel.OriginalChannelCount).ToArray();
            switch (parts[0])
            {
                case "m":
                    foreach (var channel in electrodes) channel.M = short.Parse(value);
                    return true;
                case "t":
                    foreach (var channel in electrodes) channel.T = short.Parse(value);
                    return true;
                case "off":
                    // Channel numbers are 1-based: "off=1,3" disables electrodes 0 and 2. In
                    // "off=2,99", channel 2 is disabled before 99 fails the range check, but Main
                    // then stops without writing.
                    foreach (var number in value.Split(',').Select(int.Parse))
                    {
                        if (number < 1 || number > electrodes.Length)
                            return false;
                        electrodes[number - 1].Enabled = false;
                    }
                    return true;
                case "nr":
                    return OnOff(value, on => parameters.nrfp.bNREnabled = on);
                case "phantom":
                    return OnOff(value, on => parameters.Channel(StrategyChannel.OriginalChannelCount).Enabled = on);
                case "lowpower":
                    return OnOff(value, on => parameters.nrfp.LowPowerEnabled = on);
                default:
                    return false;
            }
        }

        /// <summary>
        /// Accepts only the exact lowercase words, so "ON" returns false without calling the
        /// setter.
        /// </summary>
        private static bool OnOff(string value, Action<bool> set)
        {
            if (value != "on" && value != "off")
                return false;
            set(value == "on");
            return true;
        }

        private static void Print(NRDriver driver, NRStrategyParams program, ProcessorType processorType)
        {
            // Channels are read by index 0 to OriginalChannelCount-1 and printed with 1-based
            // numbers.
            var electrodes = Enumerable.Range(0, StrategyChannel.OriginalChannelCount).Select(program.Channel).ToArray();
            Console.WriteLine("Processor:         " + processorType);
            Console.WriteLine("Driver:            " + driver.GetProgramDspType(processorType) + " (" + driver.DriverInfo.Name + " " + driver.DriverInfo.Version + ", " + driver.GetType().FullName + ")");
            // This lists the 1-based numbers of enabled electrodes, so electrodes 1 and 3 enabled
            // prints "1,3".
            Console.WriteLine("Active channels:   " + string.Join(",", Enumerable.Range(1, electrodes.Length).Where(n => electrodes[n - 1].Enabled))
                + (program.IsPhantomChannelEnabled() ? " + phantom" : ""));
            Console.WriteLine("Noise reduction:   " + (program.nrfp.bNREnabled ? "on" : "off"));
            Console.WriteLine("Low power:         " + (program.nrfp.LowPowerEnabled ? "on" : "off"));
            Console.WriteLine("Repetition rate:   " + driver.CalculateRepetitionRate(program) + " pps");
            Console.WriteLine("Filter corners Hz: " + string.Join(" ", driver.FilterCorners));
            // The phantom filter line needs both corners from the driver and an enabled phantom
            // channel.
            if (driver.PhantomFilterCorners != null && program.IsPhantomChannelEnabled())
                Console.WriteLine("Phantom filter Hz: " + string.Join(" ", driver.PhantomFilterCorners));
            Console.WriteLine("Channel     M     T");
            for (var n = 0; n < electrodes.Length; n++)
                Console.WriteLine("{0,7} {1,5} {2,5}{3}", n + 1, electrodes[n].M, electrodes[n].T, electrodes[n].Enabled ? "" : "  off");
        }
    }
}
