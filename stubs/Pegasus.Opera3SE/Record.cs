// Stand-in for the host's SDK: what every row of a table has.
using System;
using System.Threading;
using Pegasus.Opera3SE.Data.OperaORM.Company.Models;

namespace Pegasus.Opera3SE.Data.OperaORM
{
    /// <summary>The common base of every row.</summary>
    public abstract class Record
    {
        private static int _lastRecordId;

        public int RecordId { get; set; }

        /// <summary>2 marks a deleted row.</summary>
        public int RecordStatus { get; set; }

        /// <summary>Set by a test to play another user who holds the row, so that LockRecord fails.</summary>
        public bool HeldByAnotherUser { get; set; }

        public void SetNewRecordId()
        {
            RecordId = Interlocked.Increment(ref _lastRecordId);
        }

        public bool LockRecord()
        {
            return !HeldByAnotherUser;
        }

        public RecordCopy CopyRecord()
        {
            return new RecordCopy((Record)MemberwiseClone());
        }

        /// <summary>A new row with a new record id, its text fields empty where asked.</summary>
        public static T New<T>(bool emptyText, bool newRecordId) where T : Record, new()
        {
            T row = new T();
            if (emptyText)
            {
                foreach (var property in typeof(T).GetProperties())
                {
                    if (property.PropertyType == typeof(string) && property.CanWrite)
                    {
                        property.SetValue(row, string.Empty);
                    }
                }
            }
            if (newRecordId)
            {
                row.SetNewRecordId();
            }
            return row;
        }
    }

    /// <summary>The copy of a row, with the fields to leave out and the cast to its own type.</summary>
    public class RecordCopy
    {
        private readonly Record _copy;

        public RecordCopy(Record copy)
        {
            _copy = copy;
        }

        /// <summary>Resets each field that the flags name to its default.</summary>
        public RecordCopy ExceptFields(Enum fields)
        {
            foreach (Enum field in Enum.GetValues(fields.GetType()))
            {
                if (Convert.ToInt64(field) != 0 && fields.HasFlag(field))
                {
                    var property = _copy.GetType().GetProperty(field.ToString());
                    property.SetValue(_copy, property.PropertyType.IsValueType ? Activator.CreateInstance(property.PropertyType) : null);
                }
            }
            return this;
        }

        public CashbookNominalTransfer AsCashbookNominalTransfer() => (CashbookNominalTransfer)_copy;

        public SalesAccount AsSalesAccount() => (SalesAccount)_copy;

        public SalesCustomerProfile AsSalesCustomerProfile() => (SalesCustomerProfile)_copy;

        public SalesNominalTransfer AsSalesNominalTransfer() => (SalesNominalTransfer)_copy;

        public SalesTermsProfile AsSalesTermsProfile() => (SalesTermsProfile)_copy;
    }
}
