/*
 * Flashes firmware to a device over an FTDI serial port in the background and reports progress,
 * completion and log text through delegates. Program starts FlashFirmware on a thread-pool thread.
 * FlashFirmware opens the port, calls EnterBootloader to exchange fixed command strings and set
 * bootloaderFound, then calls WriteFirmware, which pads the image, sends it block by block through
 * WriteBlock and SendBlock, and records lastFlashSucceeded. Those two flags are the state shared
 * between steps, so EnterBootloader must run before WriteFirmware. Replies come through ReadLine,
 * which strips fixed markers before they are compared.
 */
using System;
using System.Collections.Generic;
using ZennoRix.Devices;
using System.Threading;
using ZennoRix.Flashers;
using FtdiDriver;
using ProtocolStubs;

namespace DeviceFlasher
{
    partial class FlasherService : IFlasher
    {
        private FlasherProgress progressHandler;
        /// <summary>
        /// Adding and removing use a compare-and-exchange loop. The combined delegate is stored
        /// only if the field still holds the value just read; otherwise another thread changed it
        /// and the step repeats, so no concurrent subscription is lost.
        /// </summary>
        public event FlasherProgress OnProgress
        {
            add
            {
                FlasherProgress OldEvent;
                FlasherProgress ChangedEvent;
                do
                {
                    OldEvent = progressHandler;
                    ChangedEvent = (FlasherProgress)Delegate.Combine(OldEvent, value);
                } while (Interlocked.CompareExchange(ref progressHandler, ChangedEvent, OldEvent) != OldEvent);
            }
            remove
            {
                FlasherProgress OldEvent;
                FlasherProgress ChangedEvent;
                do
                {
                    OldEvent = progressHandler;
                    ChangedEvent = (FlasherProgress)Delegate.Remove(OldEvent, value);
                } while (Interlocked.CompareExchange(ref progressHandler, ChangedEvent, OldEvent) != OldEvent);
            }
        }
        private FlasherCompleted completedHandler;
        /// <summary>
        /// Uses the same lock-free pattern as OnProgress, here for the completion handler that
        /// FlashFirmware raises.
        /// </summary>
        public event FlasherCompleted OnCompeleted
        {
            add
            {
                FlasherCompleted OldEvent;
                FlasherCompleted ChangedEvent;
                do
                {
                    OldEvent = completedHandler;
                    ChangedEvent = (FlasherCompleted)Delegate.Combine(OldEvent, value);
                } while (Interlocked.CompareExchange(ref completedHandler, ChangedEvent, OldEvent) != OldEvent);
            }
            remove
            {
                FlasherCompleted OldEvent;
                FlasherCompleted ChangedEvent;
                do
                {
                    OldEvent = completedHandler;
                    ChangedEvent = (FlasherCompleted)Delegate.Remove(OldEvent, value);
                } while (Interlocked.CompareExchange(ref completedHandler, ChangedEvent, OldEvent) != OldEvent);
            }
        }


        public delegate void LogHandler(string message);
        private LogHandler logHandler;
        /// <summary>
        /// These are held as object and cast to FtdiDevice or DevDescr at each use.
        /// </summary>
        private object device;
        private object protocol;
        private object deviceDescription;

        /// <summary>
        /// Adds a handler rather than replacing one. Combining with a null field yields the handler
        /// itself, and the compare-and-exchange retry keeps concurrent calls from dropping each
        /// other.
        /// </summary>
        public void SetLogHandler(LogHandler handler)
        {
            LogHandler OldHandler;
            LogHandler ChangedHandler;
            do
            {
                OldHandler = logHandler;
                ChangedHandler = (LogHandler)Delegate.Combine(OldHandler, handler);
            } while (Interlocked.CompareExchange(ref logHandler, ChangedHandler, OldHandler) != OldHandler);
        }

        /// <summary>
        /// Removing a handler that is not subscribed leaves the field unchanged.
        /// </summary>
        public void RemoveLogHandler(LogHandler handler)
        {
            LogHandler OldHandler;
            LogHandler ChangedHandler;
            do
            {
                OldHandler = logHandler;
                ChangedHandler = (LogHandler)Delegate.Remove(OldHandler, handler);
            } while (Interlocked.CompareExchange(ref logHandler, ChangedHandler, OldHandler) != OldHandler);
        }

        public FlasherService(DevDescr description, FtdiDevice port, NullProtocol stub)
        {
            // Stays true until WriteFirmware sets it.
            lastFlashSucceeded = true;
            deviceDescription = description;
            protocol = stub;
            device = port;
        }


        private delegate Boolean FlashDelegate(Byte[] firmware);
        public void Program(byte[] firmware)
        {
            FlashDelegate flash = FlashFirmware;
            AsyncCallback callback = new AsyncCallback(OnFlashFinished);
            // Flashing runs on a thread-pool thread, so every handler is raised on that thread and
            // not on the UI thread. EndInvoke is never called, so the Boolean result is discarded;
            // FlashFirmware reports every exception through the completion handler.
            flash.BeginInvoke(firmware, callback, null);
        }

        /// <summary>
        /// Runs on the worker thread after FlashFirmware returns, including after an exception it
        /// caught, and closes the port.
        /// </summary>
        private void OnFlashFinished(IAsyncResult result)
        {
            ((FtdiDevice)(device)).CloseDevice();
        }

        private Boolean FlashFirmware(Byte[] firmware)
        {
            try
            {
                ((FtdiDevice)(device)).SetRawData(((DevDescr)(deviceDescription)).SerialStr);
                if (((FtdiDevice)(device)).TryOpen())
                {
                    EnterBootloader();
                    WriteFirmware(firmware);
                    // Success is reported only when the bootloader was found and every block was
                    // written.
                    if (completedHandler != null)
                    {
                        // A null message means success; otherwise bootloaderFound separates a
                        // failed block write from a bootloader that never answered.
                        completedHandler((DevDescr)(deviceDescription), lastFlashSucceeded, lastFlashSucceeded ? null : bootloaderFound ? "Firmware write failed" : "No bootloader");
                    }
                    return (lastFlashSucceeded);
                }
                // Reached when TryOpen fails, which is reported as a missing bootloader.
                if (completedHandler != null)
                {
                    completedHandler((DevDescr)(deviceDescription), false, "No bootloader");
                }
            }
            catch (Exception _e)
            {
                if (completedHandler != null)
                {
                    completedHandler((DevDescr)(deviceDescription), false, _e.Message);
                }
            }
            return (false);
        }


        Boolean bootloaderFound;
        Boolean lastFlashSucceeded;
        int baseAddress;
        /// <summary>
        /// Sets bootloaderFound from the device's replies and never throws: every failure ends with
        /// the flag false.
        /// </summary>
        private void EnterBootloader()
        {
            try
            {
                FtdiDevice port = ((FtdiDevice)(device));
                port.PurgeBuffers();
                port.WriteText("boot 8U3ZQRLD05KXY3GH25C49EIDSK");
                string response = ReadLine();
                // The second reply line is read and dropped, and any exception from it is ignored,
                // so only the first line decides.
                try
                {
                    ReadLine();
                }
                catch
                {
                }
                // A reply with this prefix makes the code send a plain boot command, wait 500 ms
                // and repeat the full command once.
                if (response.StartsWith("sted"))
                {
                    port.PurgeBuffers();
                    port.WriteText("boot");
                    Thread.Sleep(500);
                    port.WriteText("boot 8U3ZQRLD05KXY3GH25C49EIDSK");
                    response = ReadLine();
                    try
                    {
                        ReadLine();
                    }
                    catch
                    {
                    }
                }
                if (response.StartsWith("hExX5wj271CdOT0HoNQl05UZIPwn"))
                {
                    bootloaderFound = true;
                }
                else
                {
                    LogRemoteUnavailable();
                    bootloaderFound = false;
                }
                // Confirmation runs even when the prefix check failed, and it can only clear the
                // flag, never set it.
                if (!ConfirmBootloader())
                {
                    bootloaderFound = false;
                }
            }
            catch (Exception _e)
            {
                ((FtdiDevice)(device)).CloseDevice();
                // The port is closed and the message is logged instead of propagating, so
                // FlashFirmware still calls WriteFirmware, which then sees the flag false.
                bootloaderFound = false;
                if (logHandler != null)
                {
                    logHandler(_e.Message);
                }
            }
        }

        /// <summary>
        /// Returns true only if the cleaned reply to the fixed command equals the fixed
        /// acknowledgement; any other reply is logged.
        /// </summary>
        private Boolean ConfirmBootloader()
        {
            String response;
            FtdiDevice port = ((FtdiDevice)(device));
            response = "";
            port.WriteText("0Iy2492fRU8DeZmsum8sUS50FDepsxav");
            if ((response = ReadLine()) != "9tUxeYZyIdN7DJey9WufSaC27HjOMJpv")
            {
                ReportError(response);
                return ((false));
            }
            return (true);
        }


        private void WriteFirmware(byte[] firmware)
        {
            FtdiDevice port;
            port = ((FtdiDevice)(device));
            Boolean wasOpen;
            Byte[] image; Int32 remaining, offset;
            Boolean failed;

            port.SetRawData(((DevDescr)(deviceDescription)).SerialStr);
            wasOpen = port.IsOpen();
            if (!wasOpen)
                port.TryOpen();
            // Without a bootloader nothing is sent and the run counts as failed.
            if (!bootloaderFound)
            {
                lastFlashSucceeded = false;
                if (wasOpen)
                    port.CloseDevice();
                return;
            }
            // The image is copied, so changes the caller makes to its array during the background
            // flash do not reach the sent data. A tail of one to seven bytes is padded with zeros
            // to a multiple of 8, so every byte of the image is sent.
            image = ((Byte[])(firmware).Clone());
            // (1500 + 7) & ~7 = 1504. A length that is already a multiple of 8 is unchanged, and
            // an empty image stays empty, so the loop never runs.
            Array.Resize(ref image, (image.Length + 7) & ~7);
            remaining = image.Length;
            offset = 0;
            failed = false;
            try
            {
                // Stops at the first block WriteBlock rejects. Before each block, progress is
                // reported as total bytes and remaining bytes.
                while (!failed && (remaining > 7))
                {
                    if (progressHandler != null)
                        progressHandler(image.Length, remaining);
                    // Blocks are at most 1024 bytes, so 1504 bytes go as 1024 then 480; the padded
                    // image is a multiple of 8, so nothing is left over.
                    Int32 blockSize = remaining > 1024 ? 1024 : (remaining & ~7);
                    // Each block's address is baseAddress plus its offset in the image.
                    failed = !WriteBlock((UInt32)(baseAddress + offset), image, offset, blockSize);
                    remaining -= blockSize;
                    offset += blockSize;
                }
                if (progressHandler != null)
                    progressHandler(image.Length, 0);
                // The fixed closing command is written after the loop, even when the loop stopped
                // on a failed block.
                port.WriteText("9JvQ8nxvtD5bNsR4x");
                // The return still runs the finally block, which sets lastFlashSucceeded.
                return;
            }
            catch (Exception __e)
            {
                // Exceptions are logged after a fixed prefix and counted as failure rather than
                // rethrown.
                failed = true;
                if (logHandler != null)
                    logHandler("Fw4IeF1YG2uuWC36SKIrG9LayE7pbpyT" + __e.Message);
            }
            finally
            {
                if (wasOpen)
                    port.CloseDevice();
                if (progressHandler != null)
                    progressHandler(image.Length, image.Length);
                lastFlashSucceeded = !failed;
            }
        }


        /// <summary>
        /// Sends a header carrying the address and count as decimal text. If the header is
        /// acknowledged, the block data is sent.
        /// </summary>
        private Boolean WriteBlock(UInt32 address, byte[] data, int offset, int count)
        {
            FtdiDevice port = ((FtdiDevice)(device));
            String response;
            int retries;
            response = "";
            port.WriteText("Bw8IaFyk1is0GCF6OoAC08drKMKQ8M5A7" + address.ToString() + "SFg3DdLYVe6ICu6C8JJUvAQ84cShK1Z" + count.ToString() + "HMZrSGfKkVfV");
            if ((response = ReadLine()) != "9tUxeYZyIdN7DJey9WufSaC27HjOMJpv")
            {
                ReportError(response);
                return ((false));
            }
            // The block is resent only while the reply equals the fixed retry reply, at most three
            // times; any other reply ends the loop.
            for (retries = 3; retries > 0; retries--)
            {
                SendBlock(data, offset, count);
                response = ReadLine();
                if (response != "Fw4Im12VqQ9Dqy4BxojG5t")
                    break;
            }
            // Only the fixed success reply counts. Three retry replies in a row, or any other
            // text, yields false.
            return response == "0Iy2rohPkLCj6J9kcGw";
        }


        private void LogRemoteMode()
        {
            if (logHandler != null)
            {
                logHandler("Begins attempt to flash in remote mode");
            }
        }


        private void LogRemoteUnavailable()
        {
            if (logHandler != null)
            {
                logHandler("Remote flashing mode not available. Attempt to find bootloader in normal mode...");
            }
        }


        /// <summary>
        /// Brackets the raw reply so empty or whitespace replies stay visible in the log.
        /// </summary>
        private void ReportError(String response)
        {
            if (logHandler != null)
            {
                logHandler("Bootloader send error response [" + response + "]");
            }
        }

        private void SendBlock(byte[] data, int offset, int count)
        {
            UInt32 line, remaining, checksum, lineLength;
            int index;
            line = 0;
            remaining = ((UInt32)(count));
            checksum = 0;
            while (remaining != 0)
            {
                lineLength = remaining > 45 ? 45 : remaining;
                for (index = 0 ; (UInt32)index < lineLength ; index++)
                    checksum += data[(int)(offset + 45 * line + (UInt32)index)];
                SendEncodedLine(data, (UInt32)(offset + 45 * line), lineLength);
                remaining -= lineLength;
                if ((((line + 1) % 20) == 0) || (remaining == 0))
                {
                    SendChecksum(checksum);
                    checksum = 0;
                }
                line++;
            }
        }

        /// <summary>
        /// The checksum goes as decimal text followed by the same terminator that ends the block
        /// header command.
        /// </summary>
        private void SendChecksum(uint checksum)
        {
            ((FtdiDevice)(device)).WriteText(checksum.ToString() + "HMZrSGfKkVfV");
        }


        /// <summary>
        /// Keeps the low 6 bits and adds 0x20, so 45 becomes 0x4D. A zero result, from 0 or 64,
        /// maps to 0x60 instead of 0x20.
        /// </summary>
        private Byte EncodeLength(UInt32 length)
        {
            Byte encoded;
            encoded = (Byte)(length & 0x3f);
            if (encoded == 0) return (0x60);
            return ((Byte)(encoded + 0x20));
        }
        private String CleanResponse(String response)
        {
            // Removes every occurrence of both fixed markers, not only those at the ends.
            response = response.Replace("HMZrSGfKkVfV", "");
            return response.Replace("8rQoZxFX5GthmqXq46uFCfuLKkoK5gDB", "");
        }
        private String ReadLine()
        {
            String line;
            // When TryReadLine fails, the remote-mode message is logged, and whatever it placed in
            // line is still cleaned and returned.
            if (!((FtdiDevice)(device)).TryReadLine(out line))
            {
                LogRemoteMode();
            }
            return CleanResponse(line);
        }




        /// <summary>
        /// Maps each byte to the char with the same code value and builds the string by repeated
        /// concatenation.
        /// </summary>
        private String BytesToString(Byte[] data)
        {
            String text = ""; Int32 index;
            for (index = 0 ; index < data.Length ; index++)
                text += ((char)data[index]).ToString();
            return text;
        }
    }
}
