/*
 * Defines small message objects that each carry one value, plus two holders that pass a status and
 * a data point between threads. The mode and goto messages set Changed to true when built and
 * clear it when their value property is read, so a consumer can tell whether a message has been
 * read yet. qGoto goes further and hands out its step only once. The two transfer classes guard a
 * kept instance with a static lock, copy incoming values into it, and give readers a fresh copy.
 */
using System.Collections.Generic;
using JalteMex;

namespace FuelCell5.Models
{
    public class qPointsUsed : qBaseClass
    {
        // Fields
        public List<Point> PointsUsed = new List<Point>();

        /// <summary>
        /// Each point is added to this message's own list, so adding or removing items in aDataUsed
        /// afterwards leaves PointsUsed unchanged.
        /// </summary>
        public qPointsUsed(List<Point> aDataUsed)
        {
            foreach (Point point in aDataUsed)
            {
                this.PointsUsed.Add(point);
            }
        }
    }

    public class qFuelMode : qBaseClass
    {
        // Fields
        private readonly E_OnOff _fuelMode;

        /// <summary>
        /// True from construction until FuelMode is first read.
        /// </summary>
        public bool Changed;

        public qFuelMode(E_OnOff aFuelMode)
        {
            this._fuelMode = aFuelMode;
            this.Changed = true;
        }

        // Properties
        public E_OnOff FuelMode
        {
            get
            {
                // Reading the property has a side effect: it marks the message as consumed, so two
                // readers cannot both see Changed as true.
                this.Changed = false;
                return this._fuelMode;
            }
        }
    }

    public class qPressMode : qBaseClass
    {
        // Fields
        private readonly E_OnOff _presMode;

        public bool Changed;

        public qPressMode(E_OnOff aPressMode)
        {
            this._presMode = aPressMode;
            this.Changed = true;
        }

        public E_OnOff PressMode
        {
            get
            {
                this.Changed = false;
                return this._presMode;
            }
        }
    }

    public class qLoadMode : qBaseClass
    {
        // Fields
        private readonly E_OnOff _loadMode;

        public bool Changed;

        public qLoadMode(E_OnOff aLoadMode)
        {
            this._loadMode = aLoadMode;
            this.Changed = true;
        }

        public E_OnOff LoadMode
        {
            get
            {
                this.Changed = false;
                return this._loadMode;
            }
        }
    }

    public class TempModesClass
    {
        // Fields
        public E_OnOff CellMode;
        public E_OnOff AuxMode;
        public E_OnOff AnodeMode;
        public E_OnOff CathodeMode;
        public E_OnOff FCellMode;
        public E_OnOff FAuxMode;
        public E_OnOff FAnodeMode;
        public E_OnOff FCathodeMode;
    }

    public class qTempMode : qBaseClass
    {
        // Fields
        private readonly TempModesClass _tempModes = new TempModesClass();
        public bool Changed = true;

        public qTempMode(TempModesClass aTempModes)
        {
            // All eight fields are copied into a new instance, so later changes to the caller's
            // aTempModes do not reach this message. The TempModes getter hands out this instance
            // itself, not a copy.
            this._tempModes = new TempModesClass
            {
                CellMode = aTempModes.CellMode,
                AuxMode = aTempModes.AuxMode,
                AnodeMode = aTempModes.AnodeMode,
                CathodeMode = aTempModes.CathodeMode,
                FCellMode = aTempModes.FCellMode,
                FAuxMode = aTempModes.FAuxMode,
                FAnodeMode = aTempModes.FAnodeMode,
                FCathodeMode = aTempModes.FCathodeMode
            };
            this.Changed = true;
        }

        public TempModesClass TempModes
        {
            get
            {
                this.Changed = false;
                return this._tempModes;
            }
        }
    }

    public class qGoto : qBaseClass
    {
        // Fields
        private eGoto _gotoStep;

        public bool Changed;

        public qGoto(eGoto aGotoStep)
        {
            this._gotoStep = aGotoStep;
            this.Changed = true;
        }

        // Properties
        public eGoto GotoStep
        {
            get
            {
                this.Changed = false;
                // The step is taken before the reset so this call still returns it. For example, a
                // message built with some step returns that step on the first read and
                // eGoto.Continue on every read after it.
                eGoto result = this._gotoStep;
                this._gotoStep = eGoto.Continue;
                return result;
            }
        }
    }

    public class qTerminate : qBaseClass
    {
        // Fields
        public bool Terminate;

        public qTerminate(bool aTerminate)
        {
            // Unlike the mode messages, this one has no Changed flag; the value is a plain public
            // field with no side effect on read.
            this.Terminate = aTerminate;
        }
    }

    public class DataStatusTransferClass
    {
        // Fields
        private static readonly object SyncRootSimpleLock = new object();
        /// <summary>
        /// SyncRootSimpleLock is static, so every instance of this class shares one lock and status
        /// reads and writes on different instances also wait for each other.
        /// </summary>
        private readonly DataStatus _status = new DataStatus();
        private bool _clearAlarms;

        // Properties
        public DataStatus Status
        {
            get
            {
                lock (SyncRootSimpleLock)
                {
                    // Any read of Status sets the flag to true, and it stays true until
                    // ClearAlarms is set to false.
                    this._clearAlarms = true;
                    // A copy is taken under the lock, so the caller never reads the shared object
                    // while the setter is copying new values into it.
                    DataStatus copy = new DataStatus();
                    copy.CopyFrom(this._status);
                    return copy;
                }
            }
            set
            {
                lock (SyncRootSimpleLock)
                {
                    // The setter copies into the existing instance instead of replacing it.
                    this._status.CopyFrom(value);
                }
            }
        }

        /// <summary>
        /// This uses the same lock as Status, so a read of the flag cannot fall between the flag
        /// being set and the copy being made.
        /// </summary>
        public bool ClearAlarms
        {
            get
            {
                lock (SyncRootSimpleLock)
                {
                    return this._clearAlarms;
                }
            }
            set
            {
                lock (SyncRootSimpleLock)
                {
                    this._clearAlarms = value;
                }
            }
        }
    }

    public class DataPointTransferClass
    {
        // Fields
        private static readonly object _getPointLockObj = new object();

        /// <summary>
        /// The point object is created once with E_DataType.Count values and kept; the setter only
        /// copies values into it.
        /// </summary>
        private readonly DataPoint _point = new DataPoint((int)E_DataType.Count);

        // Properties
        public DataPoint Point
        {
            get
            {
                // _getPointLockObj is static, so all instances of this class serialize their point
                // reads and writes on one lock.
                lock (_getPointLockObj)
                {
                    // A copy is taken under the lock, so callers never see a half-copied point.
                    return new DataPoint(this._point);
                }
            }
            set
            {
                lock (_getPointLockObj)
                {
                    // Only the values are copied, so _point stays the same object, sized by
                    // E_DataType.Count, for the life of this holder.
                    this._point.CopyFrom(value);
                }
            }
        }
    }
}
