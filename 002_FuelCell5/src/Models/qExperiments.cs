/*
 * Wraps single settings values and experiment objects in small classes that share one empty base
 * type. The experiment wrappers carry a Changed flag that starts true and is cleared whenever the
 * wrapped value is read. qExpBack and qExperiments build new objects from their inputs, while the
 * qBaseClassExp subclasses keep the reference they are given.
 */
using System;
using System.Collections.Generic;
using FuelCell5.Models;
using FuelCell5.ViewModels;

namespace FuelCell5.Models
{
    public class qBaseClass
    {
    }

    public class qBaseClassExp : qBaseClass
    {
        protected ExpItem expBase;
        public ExpItem ExpBase
        {
            // Changed is cleared before the null check, so a read that throws still marks the
            // value as taken.
            get
            {
                Changed = false;
                if (expBase == null) throw new Exception("ExpBase is null");
                return expBase;
            }
        }
        /// <summary>
        /// Starting true means a new wrapper reports an unread value until ExpBase is first read.
        /// </summary>
        public bool Changed = true;   // true so we always read one
    }

    public class qSurfaceArea : qBaseClass
    {
        public double surfaceArea;
        public qSurfaceArea(double aSurfaceArea)
        {
            surfaceArea = aSurfaceArea;
        }

    }

    public class qStackNumber : qBaseClass
    {
        public int StackNumber;
        public qStackNumber(int aStackNumber)
        {
            StackNumber = aStackNumber;
        }
    }

    public class qAlarmBeep : qBaseClass
    {
        public int AlarmBeep;
        public qAlarmBeep(int aAlarmBeep)
        {
            AlarmBeep = aAlarmBeep;
        }
    }

    public class qExpBack : qBaseClass
    {
        private readonly ExpBack_DVM expBack;
        public          bool        Changed;

        public qExpBack(ExpBack_DVM aExpBack)
        {
            // Builds a new ExpBack_DVM from the argument instead of storing it, unlike the
            // qBaseClassExp wrappers, which hold the caller's object.
            expBack     = new ExpBack_DVM(aExpBack);
            Changed     = true;
        }

        public ExpBack_DVM ExpBack
        {
            get
            {
                Changed = false;
                return expBack;
            }
        }
    }   // qExpBack


    public class qExpCell : qBaseClassExp
    {
        public qExpCell(ExpCell_DVM aExpCell)
        {
            expBase = aExpCell;
        }
    }

    public class qExpFuel : qBaseClassExp
    {
        public qExpFuel(ExpFuel_DVM aExpFuel)
        {
            expBase = aExpFuel;
        }
    }

    public class qExpPress : qBaseClassExp
    {
        public qExpPress(ExpPress_DVM aExpPress)
        {
            expBase = aExpPress;
        }
    }

    public class qExpFRA : qBaseClassExp
    {
        public qExpFRA(ExpFRA_DVM aExpFRA)
        {
            expBase = aExpFRA;
        }
    }

    public class qExpPstatLimits : qBaseClassExp
    {
        public qExpPstatLimits(ExpPstatLimits_DVM aExpPstatLimits)
        {
            expBase = aExpPstatLimits;
        }
    }

    public class qExpPSLimits : qBaseClassExp
    {
        public qExpPSLimits(ExpPSLimits_DVM aExpPSLimits)
        {
            expBase = aExpPSLimits;
        }
    }

    public class qExpAux892Limits : qBaseClassExp
    {
        public qExpAux892Limits(ExpAux892Limits_DVM aExpAux892Limits)
        {
            expBase = aExpAux892Limits;
        }
    }

    public class qExpAuxPLC : qBaseClassExp
    {
        public qExpAuxPLC(ExpAuxPLC_DVM aExpAuxPLC)
        {
            expBase = aExpAuxPLC;
        }
    }

    public class qExperiments : qBaseClass
    {
        readonly List<ExpItem>       experiments    = new List<ExpItem>();
        public List<ExpItem> Experiments
        {
            get
            {
                  // Returns the internal list itself. readonly fixes only the reference, so
                  // callers can still add or remove items.
                  Changed = false;
                  return experiments;
            }
        }
        public bool Changed;

        public qExperiments(List<ExpItem> aExperiments)
        {
            // A null list throws at the foreach, while an empty list yields an empty wrapper with
            // Changed true.
            foreach (ExpItem expItem in aExperiments)
            {
                ExpItem copyItem = ExpUtils.CreateExp(expItem);
                // One item that CreateExp cannot copy aborts the whole constructor, so no wrapper
                // with a partial list is returned. For example, with three items where CreateExp
                // returns null for the second, the first is copied, then this throws.
                if (copyItem == null) throw new Exception($"Invalid experiment type: {expItem.ExpType}");

                experiments.Add(copyItem);
            }
            Changed = true;
        }
    }

}   // namespace FuelCell5.Models
