/*
 * Maps a card's stored record to typed properties and back. FromByteArray walks a fixed 37-byte
 * layout with a moving offset, using GetDate for six-byte timestamps and GetBalance for five-byte
 * amounts. ToByteArray writes the same fields in the same order through FromDate and FromDecimal,
 * then pads the result to 48 bytes. The two methods must keep field order and widths in step, or a
 * written record no longer reads back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Resto.Front.Api.V5;

namespace Resto.Front.Api.RenvoLor
{
    public class CardData
    {
        public byte SchemeVersion { get; set; }

        public DateTime CardIssueDate { get; set; }
        public DateTime CardValidUntil { get; set; }

        public bool IsCardBlocked { get; set; }
        public decimal Balance { get; set; }
        public DateTime BalanceChangeTimestamp { get; set; }
        public decimal PointsBalance { get; set; }
        public DateTime PointsBalanceChangeTimestamp { get; set; }
        public byte CurrentDiscount { get; set; }
        public void FromByteArray(byte[] array)
        {
            // The layout uses exactly 37 bytes: 1 version, 6 and 6 dates, 1 blocked flag, 5
            // balance, 6 timestamp, 5 points, 6 timestamp and 1 discount. Extra bytes, such as the
            // padding ToByteArray adds, are ignored.
            if (array.Length < 37)
            {
                throw new Exception("Длина массива должна быть больше 37 байт");
            }

            // Field offsets: version 0, issue date 1, valid-until 7, blocked 13, balance 14,
            // balance time 19, points 25, points time 30, discount 36.
            int pointer = 0;

            SchemeVersion = array[0];

            pointer++;
            CardIssueDate = GetDate(array, pointer);

            pointer += 6;
            CardValidUntil = GetDate(array, pointer);

            pointer += 6;
            // Any nonzero byte reads as true.
            IsCardBlocked = BitConverter.ToBoolean(array, pointer);

            pointer++;
            Balance = GetBalance(array, pointer);

            pointer += 5;
            BalanceChangeTimestamp = GetDate(array, pointer);

            pointer += 6;
            PointsBalance = GetBalance(array, pointer);

            pointer += 5;
            PointsBalanceChangeTimestamp = GetDate(array, pointer);

            pointer += 6;
            CurrentDiscount = array[pointer];

        }

        /// <summary>
        /// Reads a five-byte amount: a whole part as a 32-bit integer in BitConverter's machine
        /// byte order, then one byte of hundredths. For example, whole part 10 with a cents byte of
        /// 32 gives 10 + 32/100 = 10.32; the division is done in decimal so that the fraction
        /// survives.
        /// </summary>
        private decimal GetBalance(byte[] array, int index)
        {
            int integer = BitConverter.ToInt32(array, index);
            int cents = array[index + 4];
            decimal result = integer + cents / (decimal)100;

            return result;
        }

        /// <summary>
        /// Reads year, month, day, hour, minute and second, one byte each, with the year byte added
        /// to 2000. A combination DateTime rejects, such as month 13, is logged and replaced by the
        /// current time plus one day rather than thrown.
        /// </summary>
        private DateTime GetDate(byte[] array, int index)
        {
            try
            {
                return new DateTime(array[index] + 2000, array[index + 1], array[index + 2], array[index + 3], array[index + 4], array[index + 5]);
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error(ex.ToString());
                return DateTime.Now.AddDays(1);
            }
        }

        /// <summary>
        /// Inverse of GetDate; only years 2000 to 2255 fit the year byte.
        /// </summary>
        private byte[] FromDate(DateTime time)
        {
            return new byte[6] { (byte)(time.Year - 2000), (byte)time.Month, (byte)time.Day, (byte)time.Hour, (byte)time.Minute, (byte)time.Second };
        }

        /// <summary>
        /// Inverse of GetBalance for non-negative amounts. The (int) cast drops the fraction, and
        /// the hundredths come from number*100 mod 100: 10.329 gives whole part 10 and cents 32,
        /// because 1032.9 % 100 = 32.9 truncates to 32.
        /// </summary>
        private byte[] FromDecimal(decimal number)
        {
            byte[] bytes = BitConverter.GetBytes((int)number);
            int cents = (int)((number * 100) % 100);
            var list = bytes.ToList();
            list.Add((byte)cents);
            return list.ToArray();

        }

        public byte[] ToByteArray()
        {
            List<byte> bytes = new List<byte>();

            bytes.Add(SchemeVersion);

            var timeBytes = FromDate(CardIssueDate);
            foreach(var t in timeBytes)
            {
                bytes.Add(t);
            }

            timeBytes = FromDate(CardValidUntil);
            foreach (var t in timeBytes)
            {
                bytes.Add(t);
            }

            bytes.Add(BitConverter.GetBytes(IsCardBlocked)[0]);

            var balance = FromDecimal(Balance);
            foreach (var t in balance)
            {
                bytes.Add(t);
            }

            timeBytes = FromDate(BalanceChangeTimestamp);
            foreach (var t in timeBytes)
            {
                bytes.Add(t);
            }

            balance = FromDecimal(PointsBalance);
            foreach (var t in balance)
            {
                bytes.Add(t);
            }

            timeBytes = FromDate(PointsBalanceChangeTimestamp);
            foreach (var t in timeBytes)
            {
                bytes.Add(t);
            }

            bytes.Add(CurrentDiscount);

            // Zero-fills from the 37 written bytes up to a fixed 48-byte record.
            for (int i = bytes.Count; i < 48; i++)
            {
                bytes.Add(0);
            }
            return bytes.ToArray();
        }

        public override string ToString()
        {
            return string.Format("SchemeVersion is {0}. CardIssueDate is {1}. CardValidUntil is {2}. IsCardBlocked is {3}. Balance is {4}. BalanceChangeTimestamp is {5}. PointsBalance is {6}. PointsBalanceChangeTimestamp is {7}. CurrentDiscount is {8}",
                SchemeVersion,
                CardIssueDate,
                CardValidUntil,
                IsCardBlocked,
                Balance,
                BalanceChangeTimestamp,
                PointsBalance,
                PointsBalanceChangeTimestamp,
                CurrentDiscount);
        }
    }
}
