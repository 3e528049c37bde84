// Stand-in for the smart-card reader library (a PC/SC device): one simulated reader and the card
// placed on it, with its UID and its 48-byte sectors. Detection runs on a background thread and
// raises CardInserted and CardRemoved; card commands answer the ISO 7816 status 0x9000 on success.
using System;
using System.Collections.Generic;
using System.Threading;

namespace LibSmartCard
{
    /// <summary>
    /// A card answers commands only after Connect, and only while it is still the card held in the
    /// static SCReader.Card, so taking it off the reader makes later commands throw. Written
    /// sectors are padded with zeros to 48 bytes. A sector that was never written reads as zeros. A
    /// read or write longer than 48 bytes returns status 0x6700 and empty data instead of throwing.
    /// RunCardDetection throws unless EstablishContext ran first, then checks Card every 50 ms on a
    /// background thread, whose events fire on that thread, until StopCardDetection.
    /// </summary>
    public class SCException : Exception
    {
        public SCException(int code, string message) : base(message)
        {
            Code = code;
        }

        public int Code { get; }
    }

    public static class WinSCard
    {
        public enum Protocol
        {
            T0orT1 = 3
        }
    }

    /// <summary>A card command's status word and the bytes it returned.</summary>
    public sealed class CardResponse
    {
        public CardResponse(int status, byte[] data)
        {
            Status = status;
            Data = data;
        }

        public int Status { get; }
        public byte[] Data { get; }
    }

    public class CardInsertedArgs : EventArgs
    {
        public CardInsertedArgs(SCard card, string reader)
        {
            Card = card;
            Reader = reader;
        }

        public SCard Card { get; }
        public string Reader { get; }
    }

    public class CardRemovedArgs : EventArgs
    {
        public CardRemovedArgs(string reader)
        {
            Reader = reader;
        }

        public string Reader { get; }
    }

    public class SCard
    {
        public const int SectorSize = 48;
        private const int StatusOk = 0x9000;
        private const int StatusWrongLength = 0x6700;
        private readonly Dictionary<byte, byte[]> sectors = new Dictionary<byte, byte[]>();
        private bool connected;

        public SCard(byte[] uid)
        {
            Uid = uid;
        }

        public byte[] Uid { get; }

        public void Connect(string reader, WinSCard.Protocol protocol = WinSCard.Protocol.T0orT1)
        {
            if (reader != SCReader.ReaderName || SCReader.Card != this)
                throw new SCException(0x6A82, "No card on reader " + reader);
            connected = true;
        }

        public void BeginTransaction()
        {
            CheckConnected();
        }

        public CardResponse ReadUID()
        {
            CheckConnected();
            return new CardResponse(StatusOk, (byte[])Uid.Clone());
        }

        public CardResponse Read(byte sector, byte length)
        {
            CheckConnected();
            if (length > SectorSize)
                return new CardResponse(StatusWrongLength, new byte[0]);
            var data = new byte[length];
            lock (sectors)
            {
                if (sectors.TryGetValue(sector, out var stored))
                    Array.Copy(stored, data, length);
            }
            return new CardResponse(StatusOk, data);
        }

        public CardResponse Write(byte sector, byte[] data)
        {
            CheckConnected();
            if (data.Length > SectorSize)
                return new CardResponse(StatusWrongLength, new byte[0]);
            var stored = new byte[SectorSize];
            Array.Copy(data, stored, data.Length);
            lock (sectors)
                sectors[sector] = stored;
            return new CardResponse(StatusOk, new byte[0]);
        }

        private void CheckConnected()
        {
            if (!connected || SCReader.Card != this)
                throw new SCException(0x6985, "The card is not connected");
        }
    }

    public class SCReader
    {
        public const string ReaderName = "Simulated reader 0";
        private const int PollInterval = 50;
        private bool contextEstablished;
        private volatile bool detecting;

        /// <summary>The card placed on the one simulated reader; null while none is there.</summary>
        public static SCard Card { get; set; }

        public event EventHandler<CardInsertedArgs> CardInserted;
        public event EventHandler<CardRemovedArgs> CardRemoved;

        public void EstablishContext()
        {
            contextEstablished = true;
        }

        public void RunCardDetection()
        {
            if (!contextEstablished)
                throw new SCException(0x6985, "No reader context");
            detecting = true;
            new Thread(Detect) { IsBackground = true }.Start();
        }

        public void StopCardDetection()
        {
            detecting = false;
        }

        /// <summary>
        /// Polls the reader and reports each change of the card on it, a card already there first.
        /// </summary>
        private void Detect()
        {
            SCard reported = null;
            while (detecting)
            {
                var placed = Card;
                if (placed != reported)
                {
                    if (placed == null)
                    {
                        reported = null;
                        CardRemoved?.Invoke(this, new CardRemovedArgs(ReaderName));
                    }
                    else
                    {
                        reported = placed;
                        CardInserted?.Invoke(this, new CardInsertedArgs(placed, ReaderName));
                    }
                }
                Thread.Sleep(PollInterval);
            }
        }
    }
}
