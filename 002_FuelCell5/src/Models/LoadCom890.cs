/*
 * Forwards instrument settings and queries to a COM server object through JSON messages. The
 * constructor creates the server from a fixed class ID. Connect stores the server's return value
 * in sn, and each message method later hands that value to the server along with its message.
 * Setters fill one message object and pass it to OutOkAsync, which reports success only for the
 * reply "Ok". Readers pass theirs to OutInD, which parses the reply into a double array. ServerCom
 * and sn are shared by every method, so an instance must be constructed and connected before any
 * message is sent.
 */
using System;
using System.IO.MemoryMappedFiles;
using System.Runtime.InteropServices;
using System.Text.Json;
using Elsavio;
using static JalteMex.S890.IMessages;

namespace FuelCell5.Models
{
    /// <summary>
    /// Implements the Load890 operations by message passing rather than by one COM method per
    /// operation. Apart from the constructor, only Connect, Disconnect and GetSAI890OLEVersion call
    /// server members other than the two message entry points UniMsg and UniMsgAsync.
    /// </summary>
    public class LoadCom890 : Load890
    {
        /// <summary>
        /// Creating an instance always creates a server object and then calls
        /// IsStartedByClient(true) on it through the IServer890 interface. That call runs once per
        /// instance and before Connect can be called.
        /// </summary>
        public LoadCom890() : base()
        {
            //https://learn.microsoft.com/en-us/troubleshoot/developer/visualstudio/cpp/language-compilers/register-dll-file-error
            Type? type = Type.GetTypeFromCLSID(new Guid("F497EB3E-0EC0-4986-9760-9FC35343ADA4"));
            // The null-forgiving operators only silence compiler warnings. If the class cannot be
            // created, construction ends with an exception, so no instance is left without a
            // server object.
            object? obj = Activator.CreateInstance(type!);
            // The explicit cast throws InvalidCastException if the created object is not a
            // Server890, which again aborts construction.
            ServerCom = (Server890)obj!;

            ((IServer890)ServerCom).IsStartedByClient(true);


        }

        //problem with array of doubles
        //https://stackoverflow.com/questions/47207324/invalid-managed-type-when-passing-arrays-of-doubles-to-com-visible-assembly
        // as long we have containers as return value use a JSON string + deserialisation

        public double[]? OutInD(MsgBase msg)
        {
            // Reply path for readers: sn and the serialized message go to UniMsg, and the reply
            // comes back as JSON text carrying an array of doubles.
            string? strJson = ServerCom!.UniMsg(sn, JsonSerializer.Serialize(msg));
            // A missing reply is passed on as null, so callers can tell "no answer" apart from an
            // answer that parsed to nothing.
            if (strJson == null) return null;

            // Text that is not a JSON array of numbers makes JsonSerializer throw a JsonException,
            // which propagates to the caller unhandled.
            double[]? result = JsonSerializer.Deserialize<double[]>(strJson);
            // The reply literal null deserializes to a null array. It is replaced by twenty zeros,
            // so a caller indexing up to element 19 gets 0.0 instead of a null reference.
            if (result == null) return new double[20];

            // The array length is whatever the server sent. For example, a reply of "[1.5,2]"
            // yields a two-element array, and nothing here pads it to twenty.
            return result;
        }

        /// <summary>
        /// Sends through UniMsgAsync and compares the reply with "Ok" by exact, case-sensitive
        /// string equality. A reply of "OK", "Ok " or null therefore gives false.
        /// </summary>
        public bool OutInOk(MsgBase msg)
        {
            string? strJson = ServerCom!.UniMsgAsync(sn, JsonSerializer.Serialize(msg));
            return strJson == "Ok";
        }

        /// <summary>
        /// Every setter in this class reports its result through this method. True means only that
        /// the server replied with exactly "Ok". Any other text, including an error description,
        /// collapses to false, with no detail kept.
        /// </summary>
        public bool OutOkAsync(MsgAsyncBase msg)
        {
            string? strJson = ServerCom!.UniMsgAsync(sn, JsonSerializer.Serialize(msg));
            return strJson == "Ok";
        }




        // General Load functions
        public override int Connect(string aFCIni, string aReformAIni, string aReformCIni)
        {
            // The value returned by the server is both stored in sn and returned. Every later
            // message carries this stored value, so Connect has to come before any Get or Set
            // call.
            sn = ServerCom.Connect(aFCIni);
            return sn;
        }

        public override bool Disconnect()
        {
            // Always reports true. The outcome of the server call is not inspected, and sn keeps
            // its value afterwards.
            ServerCom.Disconnect(sn);
            return true;
        }

        public override double[]? GetConfig()
        { 
            // Reads the configuration as a plain double array. Its length and meaning of positions
            // come from the server reply, handled as in OutInD.
            var msg = new MsgGetConfig();
            return OutInD(msg);
        }

        /// <summary>
        /// Seven arguments go into one message, so the server receives the timing thresholds, the
        /// two delta thresholds with their enable flags, and the averaging count in a single call.
        /// It does not take separate calls that could leave a partial setting.
        /// </summary>
        public override bool SetMeasRate(double maxT, double minT, double deltaE, double deltaI, bool useDeltaE, bool useDeltaI, int avgNo)
        {
            var msg = new MsgSetMeasRate
            {
                MaxT = maxT,
                MinT = minT,
                DeltaE = deltaE,
                DeltaI = deltaI,
                UseDeltaE = useDeltaE,
                UseDeltaI = useDeltaI,
                AvgNo = avgNo
            };
            return OutOkAsync(msg);
        }

        /// <summary>
        /// Four temperature setpoints travel together. SetTemperatureLimits,
        /// SetTemperatureMinLimits and SetTemperatureRamp below use the same four-value shape with
        /// different message types.
        /// </summary>
        public override bool SetTemperature(double temp1, double temp2, double temp3, double temp4)
        {
            var msg = new MsgSetTemperature
            {
                Temp1 = temp1,
                Temp2 = temp2,
                Temp3 = temp3,
                Temp4 = temp4
            };
            return OutOkAsync(msg);
        }

        /// <summary>
        /// The seven limits and shutdown thresholds are sent as one message, so the server receives
        /// them in one call rather than one limit at a time.
        /// </summary>
        public override bool SetCellLimits(double minE, double shutDownE, double maxI, double shutDownI, double maxP, double shutDownP, double shutDownTMP)
        {
            var msg = new MsgSetCellLimits
            {
                MinE = minE,
                ShutDownE = shutDownE,
                MaxI = maxI,
                ShutDownI = shutDownI,
                MaxP = maxP,
                ShutDownP = shutDownP, 
                ShutDownTMP = shutDownTMP
            };
            return OutOkAsync(msg);
        }

        /// <summary>
        /// The server's only way to the cell's surface area and stack number, which scale its
        /// flows; the older automation server had none, so Load890 has no virtual for it.
        /// </summary>
        public bool SetCellType(double surfaceArea, int stackNo) => OutOkAsync(new MsgSetCellType { SurfaceArea = surfaceArea, StackNo = stackNo });

        /// <summary>
        /// The mode setters from here down to SetGasMode each wrap a single int in their own
        /// message type. The int is passed through without range checks, so an invalid mode is only
        /// reported by the server's reply.
        /// </summary>
        public override bool SetPSTATRelay(int newMode)
        {
            var msg = new MsgSetPSTATRelay
            {
                NewMode = newMode
            };
            return OutOkAsync(msg);
        }

        public override bool SetLoadMode(int newMode)
        {
            var msg = new MsgSetLoadMode
            {
                NewMode = newMode
            };
            return OutOkAsync(msg);
        }

        /// <summary>
        /// Mode and value go in one message, so switching control mode and setpoint reaches the
        /// server in a single call.
        /// </summary>
        public override bool SetLoadControl(int newMode, double newValue)
        {
            var msg = new MsgSetLoadControl
            {
                NewMode = newMode,
                NewValue = newValue
            };
            return OutOkAsync(msg);
        }

        public override bool SetLoadIRLock(int newMode)
        {
            var msg = new MsgSetLoadIRLock
                {
                NewMode = newMode
            };
            return OutOkAsync(msg);
        }

        public override bool SetBandwidth(int newMode)
        {
            var msg = new MsgSetBandwidth
            {
                NewMode = newMode
            };
            return OutOkAsync(msg);
        }

        public override bool SetExtAtten(int newMode)
        {
            var msg = new MsgSetExtAtten
            {
                NewMode = newMode
            };
            return OutOkAsync(msg);
        }

        public override bool SetGasMode(int newMode)
        {
            var msg = new MsgSetGasMode
            {
                NewMode = newMode
            };
            return OutOkAsync(msg);
        }

        /// <summary>
        /// Anode and cathode each get a minimum, an offset and a slope in one message.
        /// SetGasFlowMultiply and SetGasFlowRamp below send their anode and cathode values together
        /// in the same way.
        /// </summary>
        public override bool SetGasFlow(double anodeMin, double anodeOffset, double anodeSlope, double cathodeMin, double cathodeOffset, double cathodeSlope)
        {
            var msg = new MsgSetGasFlow
            {
                AnodeMin = anodeMin,
                AnodeOffset = anodeOffset,
                AnodeSlope = anodeSlope,
                CathodeMin = cathodeMin,
                CathodeOffset = cathodeOffset,
                CathodeSlope = cathodeSlope
            };
            return OutOkAsync(msg);
        }

        public override bool SetGasFlowMultiply(double anodeMultiply, double cathodeMultiply)
        {
            var msg = new MsgSetGasFlowMultiply
            {
                AnodeMultiply = anodeMultiply,
                CathodeMultiply = cathodeMultiply
            };
            return OutOkAsync(msg);
        }

        public override bool SetGasFlowRamp(double AnodeRampRate, double CathodeRampRate)
        {
            var msg = new MsgSetGasFlowRamp
            {
                AnodeRampRate = AnodeRampRate,
                CathodeRampRate= CathodeRampRate
            };
            return OutOkAsync(msg);
        }

        /// <summary>
        /// The A and C reformer methods mirror each other. Each side has a mode setter and a flow
        /// setter with five gas values plus a calculation mode, and each uses its own message
        /// types, so the two sides are set independently.
        /// </summary>
        public override bool SetReformAMode(int NewMode)
        {
            var msg = new MsgSetReformAMode
            {
                NewMode = NewMode
            };
            return OutOkAsync(msg);
        }
        public override bool SetReformAFlow(double Gas1, double Gas2, double Gas3, double Gas4, double Gas5, int CalcMode)
        {
            var msg = new MsgSetReformAFlow
            {
                Gas1 = Gas1,
                Gas2 = Gas2,
                Gas3 = Gas3,
                Gas4 = Gas4,
                Gas5 = Gas5,
                CalcMode = CalcMode
            };
            return OutOkAsync(msg);
        }
        public override bool SetReformCMode(int NewMode)
        {
            var msg = new MsgSetReformCMode
            {
                NewMode = NewMode
            };
            return OutOkAsync(msg);
        }
        public override bool SetReformCFlow(double Gas1, double Gas2, double Gas3, double Gas4, double Gas5, int CalcMode)
        {
            var msg = new MsgSetReformCFlow
            {
                Gas1 = Gas1,
                Gas2 = Gas2,
                Gas3 = Gas3,
                Gas4 = Gas4,
                Gas5 = Gas5,
                CalcMode = CalcMode
            };
            return OutOkAsync(msg);
        }

        public override bool SetTemperatureLimits(double Temp1, double Temp2, double Temp3, double Temp4)
        {
            var msg = new MsgSetTemperatureLimits
            {
                Temp1 = Temp1,
                Temp2 = Temp2,
                Temp3 = Temp3,
                Temp4 = Temp4
            };
            return OutOkAsync(msg);
        }

        public override bool SetTemperatureMinLimits(double Temp1, double Temp2, double Temp3, double Temp4)
        {
            var msg = new MsgSetTemperatureMinLimits
            {
                Temp1 = Temp1,
                Temp2 = Temp2,
                Temp3 = Temp3,
                Temp4 = Temp4
            };
            return OutOkAsync(msg);
        }

        /// <summary>
        /// Four mode values and four follow values are sent together. Both groups are ints and are
        /// passed on unchecked.
        /// </summary>
        public override bool SetTemperatureMode(int Temp1, int Temp2, int Temp3, int Temp4, int Follow1, int Follow2, int Follow3, int Follow4)
        {
            var msg = new MsgSetTemperatureMode
            {
                Temp1 = Temp1,
                Temp2 = Temp2,
                Temp3 = Temp3,
                Temp4 = Temp4,
                Follow1 = Follow1,
                Follow2 = Follow2,
                Follow3 = Follow3,
                Follow4 = Follow4
            };
            return OutOkAsync(msg);
        }

        public override bool SetTemperatureRamp(double Temp1, double Temp2, double Temp3, double Temp4)
        {
            var msg = new MsgSetTemperatureRamp
            {
                Temp1 = Temp1,
                Temp2 = Temp2,
                Temp3 = Temp3,
                Temp4 = Temp4
            };
            return OutOkAsync(msg);
        }

        /// <summary>
        /// The clearAlarms flag rides in the same message as the status request, so reading the
        /// status and clearing alarms happen in one server call.
        /// </summary>
        public override double[]? GetStatus(bool clearAlarms)
        {
            var msg = new MsgGetStatus {
                ClearAlarms = clearAlarms
            };
            return OutInD(msg);
        }

        /// <summary>
        /// PointNumber is passed through unchecked. The range of valid point numbers is decided by
        /// the server, and an unsuitable one is reflected only in the reply handled by OutInD.
        /// </summary>
        public override double[]? GetCellValue(int PointNumber)
        {
            var msg = new MsgGetCellValue
            {
                PointNumber = PointNumber
            };
            return OutInD(msg);
        }

        /// <summary>
        /// GetReformAFlow, GetReformCFlow and GetAux892 send request messages without arguments and
        /// return the reply array through OutInD.
        /// </summary>
        public override double[]? GetReformAFlow()
        {
            var msg = new MsgGetReformAFlow();
            return OutInD(msg);
        }

        public override double[]? GetReformCFlow()
        {
            var msg = new MsgGetReformCFlow();
            return OutInD(msg);
        }

        public override double[]? GetAux892()
        {
            var msg = new MsgGetAux892();
            return OutInD(msg);
        }

        /// <summary>
        /// Takes no arguments. The message type alone is what this method sends, and success again
        /// means only an "Ok" reply.
        /// </summary>
        public override bool SetErrorClear()
        {
            var msg = new MsgSetErrorClear();
            return OutOkAsync(msg);
        }

        /// <summary>
        /// Interval and duration are set for both anode and cathode at once.
        /// </summary>
        public override bool SetGasBurp(double AnodeBurpInterval, double AnodeBurpDuration, double CathodeBurpInterval, double CathodeBurpDuration)
        {
            var msg = new MsgSetGasBurp
            {
                AnodeBurpInterval = AnodeBurpInterval,
                AnodeBurpDuration = AnodeBurpDuration,
                CathodeBurpInterval= CathodeBurpInterval, 
                CathodeBurpDuration= CathodeBurpDuration
            };
            return OutOkAsync(msg);
        }

        /// <summary>
        /// Source and type are ints handed on as given. This class does not map them to names or
        /// validate them.
        /// </summary>
        public override bool SetAlarm(int AlarmSource, int AlarmType)
        {
            var msg = new MsgSetAlarm
            {
                AlarmSource = AlarmSource,
                AlarmType = AlarmType
            };
            return OutOkAsync(msg);
        }

        public override bool SetSlopeI(double NewValue)
        {
            var msg = new MsgSetSlopeI
            {
                NewValue = NewValue
            };
            return OutOkAsync(msg);
        }
        /// <summary>
        /// SetSlopeE takes two values while SetSlopeI and SetSlopeP take one each, and the messages
        /// mirror those argument counts.
        /// </summary>
        public override bool SetSlopeE(double NewValue, double NewValue2)
        {
            var msg = new MsgSetSlopeE
            {
                NewValue = NewValue,
                NewValue2 = NewValue2
            };
            return OutOkAsync(msg);
        }
        public override bool SetSlopeP(double NewValue)
        {
            var msg = new MsgSetSlopeP
            {
                NewValue = NewValue
            };
            return OutOkAsync(msg);
        }
        /// <summary>
        /// The two ints are passed as given, one for the anode side and one for the cathode side.
        /// </summary>
        public override bool SetGasWetDry(int AnodeWet, int CathodeWet)
        {
            var msg = new MsgSetGasWetDry
            {
                AnodeWet = AnodeWet,
                CathodeWet = CathodeWet
            };
            return OutOkAsync(msg);
        }

        /// <summary>
        /// The bit field is sent as a whole int, so callers must combine all bits they want into
        /// one value per call.
        /// </summary>
        public override bool Set890Bits(int Bits)
        {
            var msg = new MsgSet890Bits
            {
                Bits = Bits
            };
            return OutOkAsync(msg);
        }
        public override bool SetGasPressureMode(int NewMode)
        {
            var msg = new MsgSetGasPressureMode
            {
                NewMode = NewMode
            };
            return OutOkAsync(msg);
        }
        /// <summary>
        /// All twelve pressure and flow settings go in one message. The flow types and ramp step
        /// time are doubles in this signature and are passed as doubles.
        /// </summary>
        public override bool SetGasPressure(
            double AnodePressure, double AnodeExcessFlow, double CathodePressure, double CathodeExcessFlow,
            double SettlePreTime, double SettlePostTime, double MaxDifferential, double MaxPressure,
            double AnodeFlowType, double CathodeFlowType, double RampRate, double RampStepTime)
        {
            var msg = new MsgSetGasPressure
            {
                AnodePressure = AnodePressure,
                AnodeExcessFlow = AnodeExcessFlow,
                CathodePressure = CathodePressure,
                CathodeExcessFlow = CathodeExcessFlow,
                SettlePreTime = SettlePreTime,
                SettlePostTime = SettlePostTime,
                MaxDifferential = MaxDifferential,
                MaxPressure = MaxPressure,
                AnodeFlowType = AnodeFlowType,
                CathodeFlowType = CathodeFlowType,
                RampRate = RampRate,
                RampStepTime = RampStepTime
            };
            return OutOkAsync(msg);
        }
        /// <summary>
        /// Each of the seven arguments, including those named Unused, is copied into the message
        /// unchanged, so callers still choose every value sent.
        /// </summary>
        public override bool SetGasPressure2(
            double MinDifferential, double MinPressure, double Unused2, double Unused3,
            double Unused4, int Unused5, int Unused6)
        {
            var msg = new MsgSetGasPressure2
            {
                MinDifferential = MinDifferential,
                MinPressure = MinPressure,
                Unused2 = Unused2,
                Unused3 = Unused3,
                Unused4 = Unused4,
                Unused5 = Unused5,
                Unused6 = Unused6
            };
            return OutOkAsync(msg);
        }

        /// <summary>
        /// Two pressures and an options int are sent together in one message.
        /// </summary>
        public override bool SetClampPressure(double ContactPressure, double FuelPressure, int Options)
        {
            var msg = new MsgSetClampPressure
            {
                ContactPressure = ContactPressure,
                FuelPressure = FuelPressure,
                Options = Options
            };
            return OutOkAsync(msg);
        }

        /// <summary>
        /// Bypasses the JSON path and calls the server directly. The returned object is cast to
        /// double[], which throws InvalidCastException for any other array type. A null return
        /// passes through as null.
        /// </summary>
        public override double[]? GetSAI890OLEVersion() {
            return (double[])ServerCom.GetSAI890OLEVersion();
        }

        /// <summary>
        /// One aux control number and its new value are sent per call. GetAuxControl below returns
        /// readings through OutInD.
        /// </summary>
        public override bool SetAuxControl(int ControlNo, double NewValue)
        {
            var msg = new MsgSetAuxControl
            {
                ControlNo = ControlNo,
                NewValue = NewValue
            };
            return OutOkAsync(msg);
        }

        public override double[]? GetAuxControl() {
            var msg = new MsgGetAuxControl();
            return OutInD(msg);
        }

        /// <summary>
        /// The signature has no maximum voltage amplitude. AmplMaxV is always sent as 0, and the
        /// remaining nine arguments are copied across.
        /// </summary>
        public override bool Set880HFR(double Frequency, double AmplPercent, double AmplMinI, double AmplMaxI, double IntegS, int IntegC, int RangeV1, int RangeV2, double IntervalS)
        {
            var msg = new MsgSet880HFR
            {
                Frequency = Frequency,
                AmplPercent = AmplPercent,
                AmplMinI = AmplMinI,
                AmplMaxI = AmplMaxI,
                AmplMaxV = 0,
                IntegS = IntegS,
                IntegC = IntegC,
                RangeV1 = RangeV1,
                RangeV2 = RangeV2,
                IntervalS = IntervalS
            };
            return OutOkAsync(msg);
        }

        /// <summary>
        /// The 880 sweep methods are separate messages: clear, add one point per call, then set the
        /// mode. The server receives them in the order the caller issues them.
        /// </summary>
        public override bool Set880SweepClear() {
            var msg = new MsgSet880SweepClear();
            return OutOkAsync(msg);
        }
        /// <summary>
        /// Same amplitude and integration fields as Set880HFR except AmplMaxV and IntervalS, which
        /// this message is not given.
        /// </summary>
        public override bool Set880SweepAdd(double Frequency, double AmplPercent, double AmplMinI, double AmplMaxI, double IntegS, int IntegC, int RangeV1, int RangeV2)
        {
            var msg = new MsgSet880SweepAdd
            {
                Frequency = Frequency,
                AmplPercent = AmplPercent,
                AmplMinI = AmplMinI,
                AmplMaxI = AmplMaxI,
                IntegS = IntegS,
                IntegC = IntegC,
                RangeV1 = RangeV1,
                RangeV2 = RangeV2
            };
            return OutOkAsync(msg);
        }

        public override bool Set880SweepMode(int NewMode)
        {
            var msg = new MsgSet880SweepMode
            {
                NewMode = NewMode
            };
            return OutOkAsync(msg);
        }

        /// <summary>
        /// Get880Status, Get880HFRPoint and Get880SweepPoint each send an argument-free request and
        /// return the reply array through OutInD.
        /// </summary>
        public override double[]? Get880Status() {
            var msg = new MsgGet880Status();
            return OutInD(msg);
        }

        public override double[]? Get880HFRPoint() {
            var msg = new MsgGet880HFRPoint();
            return OutInD(msg);
        }

        public override double[]? Get880SweepPoint()
        {
            var msg = new MsgGet880SweepPoint();
            return OutInD(msg);
        }

        /// <summary>
        /// The three multiplexer flags are ints and are sent together in one message.
        /// </summary>
        public override bool Set880Mux(int UseMain, int UseRef1, int UseRef2) {
            var msg = new MsgSet880Mux { UseMain = UseMain, UseRef1 = UseRef1, UseRef2 = UseRef2 };
            return OutOkAsync(msg);
        }

        /// <summary>
        /// One current range value for each of the I, E and P modes is sent in a single message.
        /// </summary>
        public override bool Set890eCurrentRange(int RangeIModeI, int RangeIModeE, int RangeIModeP)
        {
            var msg = new MsgSet890eCurrentRange() {
                RangeIModeI = RangeIModeI, RangeIModeE = RangeIModeE, RangeIModeP = RangeIModeP
            };
            return OutOkAsync(msg);
        }

        /// <summary>
        /// SetPumpFlow and SetPumpFlowC take the same three values but use different message types,
        /// so each pump is set separately.
        /// </summary>
        public override bool SetPumpFlow(double PumpMin, double PumpOffset, double PumpSlope) {
            var msg = new MsgSetPumpFlow() { 
                PumpMin = PumpMin, PumpOffset = PumpOffset, PumpSlope = PumpSlope
            };
            return OutOkAsync(msg);
        }

        public override bool SetPumpFlowC(double PumpMin, double PumpOffset, double PumpSlope) {
            var msg = new MsgSetPumpFlowC() {
                PumpMin = PumpMin, PumpOffset = PumpOffset, PumpSlope = PumpSlope
            };
            return OutOkAsync(msg);
        }
        /// <summary>
        /// Set885Clear, the Add methods, Set885Mode and the other 885 setters are independent
        /// messages. A step list is built by the sequence of calls, and a false return from one Add
        /// does not undo earlier Adds.
        /// </summary>
        public override bool Set885Clear() {
            var msg = new MsgSet885Clear();
            return OutOkAsync(msg);
        }
        /// <summary>
        /// Each Use flag is an int paired with the threshold after it, and both are sent even when
        /// the flag is off.
        /// </summary>
        public override bool Set885AddOC(double Duration, double Interval, int UseMinE, double MinE, int UseMaxE, double MaxE, int UseDelta, double DeltaE, double DeltaT) {
            var msg = new MsgSet885AddOC() {
                Duration = Duration, Interval = Interval,
                UseMinE = UseMinE, MinE = MinE,
                UseMaxE = UseMaxE, MaxE = MaxE,
                UseDelta = UseDelta, DeltaE = DeltaE, DeltaT = DeltaT
            };
            return OutOkAsync(msg);
        }

        /// <summary>
        /// The potentiostatic step carries the potential and its type, the timing, and min, max and
        /// delta current checks, each paired with its enable int.
        /// </summary>
        public override bool Set885AddPStatic(double E1, int E1Type, double Duration, double Interval, int UseMinI, double MinI, int UseMaxI, double MaxI, int UseDelta, double DeltaI, double DeltaT)
        {
            var msg = new MsgSet885AddPStatic()
            {
                E1 = E1,
                E1Type = E1Type,
                Duration = Duration,
                Interval = Interval,
                UseMinI = UseMinI,
                MinI = MinI,
                UseMaxI = UseMaxI,
                MaxI = MaxI,
                UseDelta = UseDelta,
                DeltaI = DeltaI,
                DeltaT = DeltaT
            };
            return OutOkAsync(msg);
        }
        /// <summary>
        /// A cycle step with up to four vertices. VertexCount is sent alongside all four E values,
        /// so unused vertices still carry whatever the caller passed.
        /// </summary>
        public override bool Set885AddPCycle(double E1, double E2, double E3, double E4, int E1Type, int E2Type, int E3Type, int E4Type, int VertexCount, int CycleNo, int ScanType, double ScanRate, double StepTime, int DataType, double Rate1, double Rate2, int TermType, double TermPol1, double TermPol2)
        {
            var msg = new MsgSet885AddPCycle
            {
                E1 = E1,
                E2 = E2,
                E3 = E3,
                E4 = E4,
                E1Type = E1Type,
                E2Type = E2Type,
                E3Type = E3Type,
                E4Type = E4Type,
                VertexCount = VertexCount,
                CycleNo = CycleNo,
                ScanType = ScanType,
                ScanRate = ScanRate,
                StepTime = StepTime,
                DataType = DataType,
                Rate1 = Rate1,
                Rate2 = Rate2,
                TermType = TermType,
                TermPol1 = TermPol1,
                TermPol2 = TermPol2
            };
            return OutOkAsync(msg);
        }

        /// <summary>
        /// The galvanostatic counterpart of Set885AddPStatic, with current setpoints and voltage
        /// checks in place of potential setpoints and current checks.
        /// </summary>
        public override bool Set885AddGStatic(double I1, int I1Type, double Duration, double Interval, int UseMinE, double MinE, int UseMaxE, double MaxE, int UseDelta, double DeltaE, double DeltaT)
        {
            var msg = new MsgSet885AddGStatic()
            {
                I1 = I1,
                I1Type = I1Type,
                Duration = Duration,
                Interval = Interval,
                UseMinE = UseMinE,
                MinE = MinE,
                UseMaxE = UseMaxE,
                MaxE = MaxE,
                UseDelta = UseDelta,
                DeltaE = DeltaE,
                DeltaT = DeltaT
            };
            return OutOkAsync(msg);
        }
        /// <summary>
        /// Mirrors Set885AddPCycle with current vertices I1 to I4 in place of potential vertices.
        /// </summary>
        public override bool Set885AddGCycle(double I1, double I2, double I3, double I4, int I1Type, int I2Type, int I3Type, int I4Type, int VertexCount, int CycleNo, int ScanType, double ScanRate, double StepTime, int DataType, double Rate1, double Rate2, int TermType, double TermPol1, double TermPol2)
        {
            var msg = new MsgSet885AddGCycle
            {
                I1 = I1,
                I2 = I2,
                I3 = I3,
                I4 = I4,
                I1Type = I1Type,
                I2Type = I2Type,
                I3Type = I3Type,
                I4Type = I4Type,
                VertexCount = VertexCount,
                CycleNo = CycleNo,
                ScanType = ScanType,
                ScanRate = ScanRate,
                StepTime = StepTime,
                DataType = DataType,
                Rate1 = Rate1,
                Rate2 = Rate2,
                TermType = TermType,
                TermPol1 = TermPol1,
                TermPol2 = TermPol2
            };
            return OutOkAsync(msg);
        }
        /// <summary>
        /// RepeatId is passed as given. Matching begin and end messages by id is left to the
        /// caller, since nothing here tracks open repeats.
        /// </summary>
        public override bool Set885AddRepeatBegin(int RepeatId)
        {
            var msg = new MsgSet885AddRepeatBegin
            {
                RepeatId = RepeatId
            };
            return OutOkAsync(msg);
        }
        /// <summary>
        /// RepeatNo is sent with the closing id, so the repeat count is fixed when the block is
        /// closed, not when it is opened.
        /// </summary>
        public override bool Set885AddRepeatEnd(int RepeatId, int RepeatNo)
        {
            var msg = new MsgSet885AddRepeatEnd
            {
                RepeatId = RepeatId,
                RepeatNo = RepeatNo
            };
            return OutOkAsync(msg);
        }

        /// <summary>
        /// Range and bandwidth are sent with two further ints that are copied unchanged.
        /// </summary>
        public override bool Set885Pstat(int Range, int Bandwidth, int Unused1, int Unused2) {
            var msg = new MsgSet885Pstat {
                Range = Range, Bandwidth = Bandwidth, Unused1 = Unused1, Unused2 = Unused2
            };
            return OutOkAsync(msg);
        }

        /// <summary>
        /// The parameter names differ from the message's: UseMinI is stored in UseShutdownMinI, and
        /// likewise for the other three enable flags. The four shutdown thresholds keep their
        /// names.
        /// </summary>
        public override bool Set885Limits(int UseMinI, int UseMaxI, int UseMinE, int UseMaxE, double ShutdownMinI, double ShutdownMaxI, double ShutdownMinE, double ShutdownMaxE)
        {
            var msg = new MsgSet885Limits
            {
                UseShutdownMinI = UseMinI, UseShutdownMaxI = UseMaxI, UseShutdownMinE = UseMinE, UseShutdownMaxE = UseMaxE,
                ShutdownMinI = ShutdownMinI, ShutdownMaxI = ShutdownMaxI, ShutdownMinE = ShutdownMinE, ShutdownMaxE = ShutdownMaxE
            };
            return OutOkAsync(msg);
        }

        /// <summary>
        /// RunMode and the second int are sent as given.
        /// </summary>
        public override bool Set885Mode(int RunMode, int Unused1) {
            var msg = new MsgSet885Mode { RunMode = RunMode, Unused1 = Unused1 };
            return OutOkAsync(msg);
        }

        /// <summary>
        /// Get885Status and Get885EIPoint send argument-free requests and return the reply array
        /// through OutInD.
        /// </summary>
        public override double[]? Get885Status() {
            var msg = new MsgGet885Status();
            return OutInD(msg);
        }

        public override double[]? Get885EIPoint() {
            var msg = new MsgGet885EIPoint();
            return OutInD(msg);
        }

        /// <summary>
        /// One overload flag and four termination conditions are sent together, each condition as
        /// an enable int followed by its threshold.
        /// </summary>
        public override bool Set885Term(int OverloadTerm, int MinITerm, double MinI, int MaxITerm, double MaxI, int MinETerm, double MinE, int MaxETerm, double MaxE)
        {
            var msg = new MsgSet885Term
            {
                OverloadTerm = OverloadTerm,
                MinITerm = MinITerm, MinI = MinI,
                MaxITerm = MaxITerm, MaxI = MaxI,
                MinETerm = MinETerm, MinE = MinE,
                MaxETerm = MaxETerm, MaxE = MaxE
            };
            return OutOkAsync(msg);
        }

        public override bool Set885Booster(int BoosterEnable)
        {
            var msg = new MsgSet885Booster { BoosterEnable = BoosterEnable };
            return OutOkAsync(msg);
        }

        /// <summary>
        /// SetMultiGas, Set894Bits and SetDrainFill each send one pair of ints unchanged in a
        /// single message.
        /// </summary>
        public override bool SetMultiGas(int AnodeType, int CathodeType)
        {
            var msg = new MsgSetMultiGas { AnodeType = AnodeType, CathodeType = CathodeType };
            return OutOkAsync(msg);
        }

        public override bool Set894Bits(int AnodeValue, int CathodeValue)
        {
            var msg = new MsgSet894Bits { AnodeValue = AnodeValue, CathodeValue = CathodeValue };
            return OutOkAsync(msg);
        }

        public override bool SetDrainFill(int HumidifierTank, int HumidifierMode)
        {
            var msg = new MsgSetDrainFill { HumidifierTank = HumidifierTank, HumidifierMode = HumidifierMode };
            return OutOkAsync(msg);
        }
        /// <summary>
        /// The combined 880/885 sweep methods follow the clear, add, then mode order of the
        /// 880-only ones and use their own message types.
        /// </summary>
        public override bool Set880_885SweepClear() {
            var msg = new MsgSet880_885SweepClear();
            return OutOkAsync(msg);
        }

        /// <summary>
        /// Unlike Set880SweepAdd, this takes an amplitude type and one amplitude value and derives
        /// the four amplitude fields itself.
        /// </summary>
        public override bool Set880_885SweepAdd(double Frequency, int AmplType, double AmplSet, double IntegS, int IntegC, int RangeV1, int RangeV2)
        {
            if (sn < 0) return false; // server is not connected

            // AmplPercent is always sent as 0. AmplMaxI defaults to 1000000 so that, in voltage
            // mode, the current bound cannot take effect.
            double AmplPercent = 0, AmplMinI = 0, AmplMaxV = 0;
            double AmplMaxI = 1000000;     // no limit
            // AmplType 0 selects voltage amplitude. For AmplSet 0.01 the message carries AmplMaxV
            // 0.01, AmplMinI 0 and AmplMaxI 1000000.
            if (AmplType == 0) AmplMaxV = AmplSet;
            else
            {
                // Any non-zero AmplType, not only 1, selects current amplitude. For AmplSet 0.5
                // both AmplMinI and AmplMaxI become 0.5 and AmplMaxV stays 0.
                AmplMinI = AmplSet;
                AmplMaxI = AmplSet;
            }
            var msg = new MsgSet880_885SweepAdd
            {
                Frequency = Frequency, AmplPercent = AmplPercent, AmplMinI = AmplMinI, AmplMaxI = AmplMaxI,
                AmplMaxV = AmplMaxV, IntegS = IntegS, IntegC = IntegC, RangeV1 = RangeV1, RangeV2 = RangeV2
            };
            return OutOkAsync(msg);
        }

        public override bool Set880_885SweepMode(int NewMode)
        {
            var msg = new MsgSet880_885SweepMode { NewMode = NewMode };
            return OutOkAsync(msg);
        }
        /// <summary>
        /// Get880_885Status and Get880_885SweepPoint send argument-free requests and return the
        /// reply array through OutInD.
        /// </summary>
        public override double[]? Get880_885Status()
        {
            var msg = new MsgGet880_885Status();
            return OutInD(msg);
        }
        public override double[]? Get880_885SweepPoint()
        {
            var msg = new MsgGet880_885SweepPoint();
            return OutInD(msg);
        }
        /// <summary>
        /// SetPSRelay and SetPSOn each wrap one int mode in their own message type.
        /// </summary>
        public override bool SetPSRelay(int NewMode)
        {
            var msg = new MsgSetPSRelay { NewMode = NewMode };
            return OutOkAsync(msg);
        }
        public override bool SetPSOn(int NewMode)
        {
            var msg = new MsgSetPSOn { NewMode = NewMode };
            return OutOkAsync(msg);
        }
        public override bool SetPSControl(int NewMode, int NewSetpoint)
        {
            // The setpoint arrives as an int and is widened to double. For example, 5 is sent as
            // 5.0, and a fractional setpoint cannot be expressed through this signature.
            var msg = new MsgSetPSControl { NewMode = NewMode, NewSetpoint = (double)NewSetpoint };
            return OutOkAsync(msg);
        }
        /// <summary>
        /// Unlike Set885Limits, the four enable flags keep their names in the message.
        /// </summary>
        public override bool SetPSLimits(int UseMinI, int UseMaxI, int UseMinE, int UseMaxE,
            double ShutdownMinI, double ShutdownMaxI, double ShutdownMinE, double ShutdownMaxE)
        {
            var msg = new MsgSetPSLimits
            {
                UseMinI = UseMinI, UseMaxI = UseMaxI, UseMinE = UseMinE, UseMaxE = UseMaxE,
                ShutdownMinI = ShutdownMinI, ShutdownMaxI = ShutdownMaxI, ShutdownMinE = ShutdownMinE, ShutdownMaxE = ShutdownMaxE
            };
            return OutOkAsync(msg);
        }
        public override bool SetPSBoost(int UseBoost)
        {
            var msg = new MsgSetPSBoost { UseBoost = UseBoost };
            return OutOkAsync(msg);
        }
        /// <summary>
        /// Voltage and current boost limits are sent together as one message.
        /// </summary>
        public override bool SetPSBoostLimits(double SetE, double SetI)
        {
            var msg = new MsgSetPSBoostLimits { SetE = SetE, SetI = SetI };
            return OutOkAsync(msg);
        }
        /// <summary>
        /// Sent like any setter. True means only that an "Ok" reply came back, and whatever else
        /// the server does with this message stays on the server side.
        /// </summary>
        public override bool SimulateUnhandledException()
        {
            var msg = new MsgSimulateUnhandledException();
            return OutOkAsync(msg);
        }

    }
}
