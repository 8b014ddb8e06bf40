/*
 * Flashes a firmware image onto a device over a channel. Program runs DoProgram on a worker thread
 * through a delegate, and the callback closes the channel after it returns. DoProgram opens the
 * channel, sends the link's write command, sends the file in portions of at most 1024 bytes, then
 * asks for the status, and reports the outcome through OnCompeleted. Each frame goes through
 * SendFrame, which sends it up to three times and has the link parse each answer into a status or
 * a write result. The link builds every frame, and the device descriptor picks the answer
 * timeouts.
 */
using System;
using ZennoRix.Devices;
using System.IO;
using System.Threading;
using ZennoRix.Flashers;

namespace DeviceFlasher
{
    /// <summary>
    /// FwFlasher
    /// </summary>
    internal class DeviceFlasher2 : ZennoRix.Flashers.IFlasher
    {
        /// <summary>
        /// These are set once in the constructor. The channel is opened in DoProgram and closed in
        /// ProgramCallback after DoProgram returns.
        /// </summary>
        private DevDescr    device;
        private ChannelBase channel;
        private DeviceLink  link;

        /// <summary>
        /// Флешера
        /// </summary>
        public event FlasherProgress   OnProgress;
        /// <summary>
        /// Raised on the worker thread with the device, a success flag that is true only for status
        /// NONE, and an error message or null.
        /// </summary>
        public event FlasherCompleted  OnCompeleted;

        public DeviceFlasher2(ZennoRix.Devices.DevDescr device, ChannelBase channel, DeviceLink link)
        {
            this.device   = device;
            this.channel  = channel;
            this.link     = link;
        }

        /// <summary>
        /// Program - прошивать
        /// </summary>
        public void Program(byte[] FileData)
        {
            // прошиваем асинхронно
            FlashDelegate func = new FlashDelegate(DoProgram);            
            // Returns at once. ProgramCallback runs when DoProgram has returned, including after
            // failures that DoProgram caught itself.
            func.BeginInvoke(FileData, new AsyncCallback(ProgramCallback), null); // ассинхронном режиме с коллбэком
        }

        #region Программирование 
        private bool DoProgram(byte[] FileData)
        {
            // err keeps the status of the last step so the catch blocks can report it. If no step
            // has failed yet, UNKNOW is reported instead of NONE so the handler never sees success
            // for an exception.
            FlashStatus.FlashStatus err = FlashStatus.FlashStatus.NONE;
            try
            {
                this.channel.Open();

                err = SendWriteCommand();
                if (err != FlashStatus.FlashStatus.NONE)
                {
                    FlasherCompleted_Delegat(err, "Transport failed");
                    return false;
                }

                err = WriteFile(FileData);
                if (err != FlashStatus.FlashStatus.NONE)
                {
                    FlasherCompleted_Delegat(err, "Initialize failed");
                    return false;
                }

                err = CheckStatus();
                // A status request that gets no answer counts as WRONG_DATA, which is then
                // cleared; any other status the device reports is a failure.
                if (err == FlashStatus.FlashStatus.WRONG_DATA)
                    err = FlashStatus.FlashStatus.NONE;
                if (err != FlashStatus.FlashStatus.NONE)
                {
                    FlasherCompleted_Delegat(err, "Status failed");
                    return false;
                }

                // закончили успешно
                FlasherCompleted_Delegat(FlashStatus.FlashStatus.NONE, null);
                return true;
            }
            catch (FlasherException ex)
            {
                FlashStatus.FlashStatus _err = err == FlashStatus.FlashStatus.NONE ? FlashStatus.FlashStatus.UNKNOW : err;
                FlasherCompleted_Delegat(_err, ex.Message);
                return false;
            }
            catch (Exception ex)
            {
                FlashStatus.FlashStatus _err = err == FlashStatus.FlashStatus.NONE ? FlashStatus.FlashStatus.UNKNOW : err;
                FlasherCompleted_Delegat(_err, ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Коллбэк прошивки
        /// </summary>
        private void ProgramCallback(IAsyncResult ar)
        {
            this.channel.Close();
        }
        #endregion

        #region Команды загрузчика
        private FlashStatus.FlashStatus CheckStatus()
        {
            uint? offset = null;
            try
            {
                // offset is null, so SendFrame ignores any write result in the answer. Three
                // unanswered sends end in NoDataException, which becomes WRONG_DATA here.
                return SendFrame(this.link.BuildStatusFrame(this.device), ref offset);
            }
            catch (NoDataException)
            {
                return FlashStatus.FlashStatus.WRONG_DATA;
            }
        }

        private FlashStatus.FlashStatus SendWriteCommand()
        {
            uint? offset = null;
            FlashStatus.FlashStatus err = FlashStatus.FlashStatus.NONE;
            try
            {
                err = SendFrame(this.link.BuildWriteFrame(this.device), ref offset);
            }
            catch (NoDataException)
            {
                // первая запись может не сработать (вынужденная мера)
                Thread.Sleep(500);

                // SendFrame throws NoDataException only after three unanswered sends. After a 500
                // ms pause the frame gets one more full round of sends, and any exception in that
                // round becomes EXCEPTION.
                try
                {
                    err = SendFrame(this.link.BuildWriteFrame(this.device), ref offset);
                }
                catch (Exception)
                {
                    err = FlashStatus.FlashStatus.EXCEPTION;
                    return err;
                }
            }
            return err;
        }

        /// <summary>
        /// Write_data
        /// </summary>
        private FlashStatus.FlashStatus WriteFile(byte[] data)
        {
            FlashStatus.FlashStatus result;

            int Left, portion;            
            const int MIN_PORTION_SIZE = 1024;

            // offset starts at 0 and moves only by the next_offset the device returns, so the
            // device decides how much of the file it has accepted. If an answer carries no next
            // offset, the same portion is sent again.
            uint? offset = 0;

            Left = data.Length;

            while (Left > 0)
            {
                if (OnProgress != null)
                    OnProgress(data.Length, Left);

                // маленькие файлы не разбиваем
                portion = Left > MIN_PORTION_SIZE ? MIN_PORTION_SIZE : Left;

                // Example: take a 2500-byte file with the device advancing by each portion. It
                // goes out as 1024, 1024 and 452 bytes. Only the last portion has the final flag
                // set, because only there does portion equal Left.
                byte[] frame = this.link.BuildPayloadFrame(this.device, data, offset.Value, portion, portion == Left);
                result = SendFrame(frame, ref offset);
                if (result != FlashStatus.FlashStatus.NONE)
                    return result;

                Left = (int)(data.Length - offset).Value;
            }

            if (OnProgress != null)
                OnProgress(data.Length, 0);

            return FlashStatus.FlashStatus.NONE;
        }

        private FlashStatus.FlashStatus SendFrame(byte[] data, ref uint? offset)
        {
            FlashStatus.FlashStatus result = FlashStatus.FlashStatus.NONE;

            // The block type is read from the frame itself and tells ParseResponse which answer to
            // expect. It is byte 6 for wrapped FlashProtocol3 frames and byte 0 otherwise.
            BlockType blockType;
            {
                byte ThisByte;
                {
                    // работа в инкапсулированном интерфейсе
                    if (this.link is FlashProtocols.FlashProtocol3)                    
                        ThisByte = data[6];

                    else
                        ThisByte = data[0];
                }

                blockType = (BlockType)ThisByte;
            }

            // Each answer is waited for 2 seconds. PROGRESS blocks on PLD_Camera devices get 10
            // seconds.
            int WaitMS = 2000;
            if (this.device.MediaType == ZennoRix.Devices.DevMediaType.PLD_Camera)
            {
                if (blockType == BlockType.PROGRESS)
                    WaitMS = 10000;
            }

            // There are up to three sends. A missing answer sets WRONG_DATA and sends again, and
            // after the third send the NoDataException is rethrown. A parsed status other than
            // NONE also causes a resend, and if it is still there after three sends it is
            // returned.
            int SendCnt = 3;
            do
            {
                SendCnt--;
                this.channel.Send(data);

                try
                {
                    // With a single attempt, the inner loop reads one answer. A timeout rethrows
                    // to the outer catch, and a status answer leaves the loop on either branch.
                    int AttemptCnt = 1;
                    bool done = false;

                    do
                    {
                        AttemptCnt--;

                        byte[] ans;

                        try
                        {
                            ans = this.channel.Receive(WaitMS);
                        }
                        catch (NoDataException)
                        {
                            if (AttemptCnt <= 0)
                                throw;

                            continue;
                        }

                        object ResObject = this.link.ParseResponse(this.device, blockType, ans);

                        if (ResObject is FlashStatus.FlashStatus)
                        {
                            result = (FlashStatus.FlashStatus)ResObject;

                            if (result == FlashStatus.FlashStatus.IN_PROGRESS)
                                break;
                            else
                                continue;
                        }

                        // Any answer that is not a status counts as success. Its next_offset is
                        // taken only when the caller passed a non-null offset.
                        result = FlashStatus.FlashStatus.NONE;

                        if (offset != null)
                        {
                            ResultWrite RWr = ResObject as ResultWrite;
                            if (RWr != null)
                                offset = RWr.next_offset;
                        }

                        done = true;

                    } while (!done && AttemptCnt > 0);
                }
                catch (NoDataException)
                {
                    if (SendCnt <= 0)
                        throw;
                    result = FlashStatus.FlashStatus.WRONG_DATA;
                }
            } while (result != FlashStatus.FlashStatus.NONE && SendCnt > 0);

            return result;
        }

        #endregion

        #region Вспомогательные

        private void ThrowError(string msg)
        {
            throw new ZennoRix.Flashers.FlasherException(msg);
        }

        /// <summary>
        /// Reports success only when err is NONE. Nothing is raised if no handler is attached.
        /// </summary>
        private void FlasherCompleted_Delegat(FlashStatus.FlashStatus err, string msg = null)
        {
            if (OnCompeleted != null)
                OnCompeleted(this.device, err == FlashStatus.FlashStatus.NONE, msg);
        }
        #endregion

        #region Делегаты
        /// <summary>
        /// Has the same signature as DoProgram, so DoProgram can be started with BeginInvoke.
        /// </summary>
        private delegate bool FlashDelegate(byte[] s);
        #endregion
    }
}
