
/*
 * Describes Bluetooth LE read and write requests as BLETask objects, each naming its
 * characteristics through Gatt, a value pair of service and characteristic Guids. A task's kind is
 * not stored but derived from which members are set: a PartialDataLog makes a stream read, an
 * ILogDataProvider a controlled read, a non-empty Write a write, and anything else a plain read.
 * The constructors fill these members in matching combinations. Task equality looks at kind,
 * characteristics and, for logged reads, measurement type, so tasks differing only in priority,
 * value or callback compare equal.
 */
using System;
using System.Linq;

namespace ZalsaRio.Services
{
    public static class JobPriorityMethods
    {
        public static Comparison<JobPriority> GetComparison()
        {
            // Enum.CompareTo(object) orders by the underlying enum values, so sorting with this
            // comparison puts lower-valued priorities first.
            return new Comparison<JobPriority>((p1, p2) => p1.CompareTo((object)p2));
        }

        public static int CompareTo(this JobPriority p, JobPriority other)
            => p.CompareTo((object)other);

    }

    public class DataRequest
    {
        public DataRequest(byte[] value)
        {
            Value = value;
        }

        public byte[] Value { get; }
        
    }

    public struct Gatt
    {
        /// <summary>
        /// Both Guids are empty; BLETask uses this value to mean no characteristic, and the last
        /// constructor sets it for Read when readAfter is Guid.Empty.
        /// </summary>
        public static readonly Gatt Empty = new Gatt(Guid.Empty, Guid.Empty);
        public static readonly Gatt LMT = new Gatt(Bluetooth.DRARORO_SERVICE, Bluetooth.DRARORO_MEASUREMENT_TIME);

        public Guid Service;
        public Guid Characteristic;

        public Gatt(Guid srv, Guid ch)
        {
            Service = srv;
            Characteristic = ch;
        }

        public override string ToString()
        {
            return $"[{Service.ToString()} / {Characteristic.ToString()}]";
        }

        public override int GetHashCode()
        {
            // Hashes the same two Guids that Equals compares, so equal pairs hash alike.
            return (Service, Characteristic).GetHashCode();
        }

        public override bool Equals(object obj)
        {
            // Null and boxed values of any other type give false.
            if (!(obj is Gatt)) return false;
            var comparand = (Gatt)obj;
            return comparand.Service == Service && comparand.Characteristic == Characteristic;
        }

        public static bool operator ==(Gatt gatt1, Gatt gatt2)
        {
            return gatt1.Equals(gatt2);
        }

        public static bool operator !=(Gatt gatt1, Gatt gatt2)
        {
            return !gatt1.Equals(gatt2);
        }
    }

    /// <summary>
    /// A task to request from BLE.
    /// </summary>
    public class BLETask
    {
        public JobPriority Priority { get; set; }
        public Gatt Read { get; set; }
        public Gatt Write { get; set; }
        public Type WriteAttribute { get; set; }
        public byte[] Value { get; set; }
        public ILogDataProvider DataLogger { get; set; }
        public PartialDataLog PartialLogger { get; set; }
        public string DebugName { get; set; }
        /// <summary>
        /// Set once from the local clock when the task object is created.
        /// </summary>
        public long CreateTicks { get; } = DateTime.Now.Ticks;

        /// <summary>
        /// Checked in this order, so a task with both loggers counts as a stream read, and either
        /// logger outranks a set Write.
        /// </summary>
        public TaskType Type { get {
                if (PartialLogger != null) return TaskType.StreamRead;
                if (DataLogger != null) return TaskType.ControlledRead;
                if (Write != Gatt.Empty) return TaskType.Write;
                return TaskType.Read;
            } }

        public Action<bool> AfterWrite { get; set; }

        
        /// <summary>
        /// Plain read of one characteristic; when debug is omitted the compiler passes the calling
        /// member's name.
        /// </summary>
        public BLETask(
            Guid service,
            Guid characteristic,
            JobPriority priority = JobPriority.UserHigh,
            [System.Runtime.CompilerServices.CallerMemberName] string debug = "")
        {
            Read = new Gatt(service, characteristic);
            Write = Gatt.Empty;
            DataLogger = null;
            PartialLogger = null;
            Priority = priority;
            DebugName = debug;
        }

        /// <summary>
        /// Pairs a read and a write characteristic in the same service with an ILogDataProvider,
        /// which makes Type report ControlledRead.
        /// </summary>
        public BLETask(
            Guid service,
            Guid read,
            Guid write,
            ILogDataProvider logger,
            JobPriority priority = JobPriority.UserHigh,
            [System.Runtime.CompilerServices.CallerMemberName] string debug = "")
        {
            Read = new Gatt(service, read);
            Write = new Gatt(service, write);
            DataLogger = logger;
            PartialLogger = null;
            Priority = priority;
            DebugName = debug;
        }

        /// <summary>
        /// Same pairing with a PartialDataLog, which makes Type report StreamRead.
        /// </summary>
        public BLETask(
            Guid service,
            Guid read,
            Guid write,
            PartialDataLog logger,
            JobPriority priority = JobPriority.UserHigh,
            [System.Runtime.CompilerServices.CallerMemberName] string debug = "")
        {
            Read = new Gatt(service, read);
            Write = new Gatt(service, write);
            DataLogger = null;
            PartialLogger = logger;
            Priority = priority;
            DebugName = debug;
        }

        /// <summary>
        /// Write of value to one characteristic, optionally followed by reading readAfter; priority
        /// is fixed at UserHigh here.
        /// </summary>
        public BLETask(
            Guid service,
            Guid write,
            byte[] value,
            Type attribute,
            Guid readAfter,
            Action<bool> afterWrite = null,
            [System.Runtime.CompilerServices.CallerMemberName] string debug = "")
        {
            Read = readAfter == Guid.Empty ? Gatt.Empty : new Gatt(service, readAfter);
            Write = new Gatt(service, write);
            Value = value;
            WriteAttribute = attribute;
            DataLogger = null;
            PartialLogger = null;
            AfterWrite = afterWrite;
            Priority = JobPriority.UserHigh;
            DebugName = debug;
        }

        public override string ToString()
        {
            // Value?.ToString() prints the array's type name, not its bytes, and nothing when
            // Value is null.
            return $"{DebugName} R:{Read.ToString()} W:{Write.ToString()}, V:{Value?.ToString()}";
        }

        public override bool Equals(object obj)
        {
            if (!(obj is BLETask)) return false;
            var comparand = (BLETask)obj;
            // Value, Priority, AfterWrite and DebugName are not compared, so two writes of
            // different bytes to the same characteristic are equal.
            var eq = comparand.Type == Type && 
                comparand.Read == Read && 
                comparand.Write == Write;

            // Both sides share this Type here, so both hold the logger that Type was derived from.
            if (eq && Type == TaskType.ControlledRead)
            {
                eq = DataLogger.MeasurementType == comparand.DataLogger.MeasurementType;
            }
            if (eq && Type == TaskType.StreamRead)
            {
                eq = PartialLogger.MeasurementType == comparand.PartialLogger.MeasurementType;
            }
            
            return eq;
        }

        /// <summary>
        /// Hashes only what Equals compares, so equal tasks have equal hash codes.
        /// </summary>
        public override int GetHashCode()
        {
            
            return HashCode.Combine(Type, Read, Write);
        }

        /// <summary>
        /// Either side may be null; two nulls are equal.
        /// </summary>
        public static bool operator ==(BLETask task1, BLETask task2)
        {
            return Equals(task1, task2);
        }

        public static bool operator !=(BLETask task1, BLETask task2)
        {
            return !Equals(task1, task2);
        }

        
    }
}
