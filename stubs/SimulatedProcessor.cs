// Stand-in for the sound processor (a device): a plain simulated processor created in-process by a host or a test.
// It stores what is written to it and answers the user commands the NRS driver sends; it does not run firmware.
using System;
using System.Collections.Generic;
using MelneTia.Components.AuditoryHardware.Advanced;

namespace MelneTia.Components.AuditoryHardware
{
    public class SimulatedProcessor : DspPort
    {
        public const int OutputPeaksAddress = 0x1000;
        public const int InputPeaksAddress = 0x1100;
        public const int TankVoltageRegister = 0x20;

        private int outputPeakCount;
        private int inputPeakCount;

        /// <param name="processorType">The processor to act as.</param>
        /// <param name="nrExtChannelRecordSize">Fields of the NrExtChannel structure (id 47): 13, or 12 to act as older firmware.</param>
        public SimulatedProcessor(ProcessorType processorType, int nrExtChannelRecordSize = 13)
            : base(processorType)
        {
            Manifest = new DspStructureManifest(new Dictionary<int, int> { { 47, nrExtChannelRecordSize } });
            Ram = new short[0x10000];
            IcsRegisters = new short[0x100];
            SupportsStructuresAfterSoundWave22 = true;
            SupportsExtChanLevelsStructure = true;
            SupportsFrameDescriptorsStructure = true;
            SupportsSpanChansParamsStructure = true;
        }

        public DspStructureManifest Manifest { get; private set; }
        public short[] Ram { get; private set; }
        public short[] IcsRegisters { get; private set; }

        /// <summary>Raw tank voltage reading, 0..255; negative when the measurement fails.</summary>
        public short TankReading { get; set; }
        public short IdleCount { get; set; }
        public short BusyCount { get; set; }
        public bool ComPilotLinked { get; set; }

        /// <summary>The words of the last NrsTest command.</summary>
        public short[] NrsTestWords { get; private set; }

        /// <summary>Puts the output and input peaks into RAM, where GetPeaks reports them.</summary>
        public void SetPeaks(short[] outputPeaks, short[] inputPeaks)
        {
            Array.Copy(outputPeaks, 0, Ram, OutputPeaksAddress, outputPeaks.Length);
            Array.Copy(inputPeaks, 0, Ram, InputPeaksAddress, inputPeaks.Length);
            outputPeakCount = outputPeaks.Length;
            inputPeakCount = inputPeaks.Length;
        }

        public override DspStructureManifest ReadManifest()
        {
            return Manifest;
        }

        public override UserCommandResponse SendUserCommand(DspOpCode opCode, short[] data)
        {
            switch (opCode)
            {
                case DspOpCode.GetPeaks:
                    return Answer((short)OutputPeaksAddress, (short)outputPeakCount, (short)InputPeaksAddress, (short)inputPeakCount);
                case DspOpCode.GetTankVoltage:
                    IcsRegisters[TankVoltageRegister] = TankReading;
                    return Answer();
                case DspOpCode.GetIdleStats:
                    return Answer(IdleCount, BusyCount);
                case DspOpCode.CsWriteIcsReg:
                    IcsRegisters[data[0]] = data[1];
                    return Answer();
                case DspOpCode.CsReadIcsReg:
                    return Answer(IcsRegisters[data[0]]);
                case DspOpCode.NrsTest:
                    NrsTestWords = (short[])data.Clone();
                    return Answer();
                case DspOpCode.PalioRead:
                    if (ProcessorType.IsPanteraLike())
                        return Answer((short)(ComPilotLinked ? 1 : 0));
                    break;
            }
            return base.SendUserCommand(opCode, data);
        }

        private static UserCommandResponse Answer(params short[] data)
        {
            return new UserCommandResponse(0, data);
        }

        public override short[] ReadRam(int address, int count)
        {
            var data = new short[count];
            Array.Copy(Ram, address, data, 0, count);
            return data;
        }

        public override void WriteMemory(int address, short[] data)
        {
            Array.Copy(data, 0, Ram, address, data.Length);
        }

        public override short ReadIcsRegister(int register)
        {
            return IcsRegisters[register];
        }
    }
}
