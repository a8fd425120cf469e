/*
 * Talks to a load instrument over either a USB bulk link or a GPIB bus. The base class's public
 * methods handle timing and logging, and its protected virtual *Dev methods do the actual
 * transfer. CreateLoadComms tries USB first and falls back to GPIB, returning null when neither
 * works. OutIn, OutOk and OutInBin send nothing until IsActive is set, but the OutIn485 methods
 * ignore that flag. Controller set-point and mode commands are framed by LoveControllerToByte and
 * passed through OutIn485. GetRead2 pulls buffered readings by moving ReadIndex up to
 * CurrentREADPoint.
 */
using System;
using System.Buffers.Binary;
using System.Globalization;
using System.IO.Ports;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

using LibUsbDotNet;
using LibUsbDotNet.LibUsb;
using LibUsbDotNet.Main;

using NationalInstruments;
using NationalInstruments.NI4882;
using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;

namespace ExeServer
  {
  public class LoadComms
    {
    /// <summary>
    /// Gates OutIn, OutOk and OutInBin; while it is false they send nothing and return a
    /// placeholder or empty result.
    /// </summary>
    public bool IsActive { get; set; } = false;
    /// <summary>
    /// Only adds extra log lines around zero-length USB reads; it changes no behaviour.
    /// </summary>
    public bool TestBench { get; set; } = false;

    public string LogName = "";
    /// <summary>
    /// Set from outside to the device's latest point index; GetRead2 reads until ReadIndex equals
    /// it, and overwrites it with -1 after a wrap.
    /// </summary>
    public int CurrentREADPoint { get; set; } = 0;

    /// <summary>
    /// Index of the last point already fetched; the next read command asks for ReadIndex + 1.
    /// </summary>
    int ReadIndex = 0;

    /// <summary>
    /// Restarted before each public transfer so that the elapsed DeltaMS appears in that transfer's
    /// log line.
    /// </summary>
    readonly DeltaTimer PointETW = new();

    /// <summary>
    /// Formats with a fixed number of decimals, then truncates to at most `significant` characters
    /// without rounding; the decimal point counts as a character, and a negative value gets one
    /// extra character for its minus sign. Example: (3.14159, 4, 3) formats to "3.142" and is cut
    /// to "3.14"; (-2.5, 3, 2) formats to "-2.50" and is cut to "-2.5".
    /// </summary>
    public static string FloatToStr( double val, int significant, int decimals )

      {
      significant = val >= 0 ? significant : significant + 1;

      string str = val.ToString( $"F{decimals}", System.Globalization.CultureInfo.InvariantCulture );
      str = str[..(str.Length > significant ? significant : str.Length)];

      return str;
      }
    /// <summary>
    /// Always seven decimals in scientific form with a point as separator, e.g. 1234.5 gives
    /// "1.2345000E+03".
    /// </summary>
    public static string FloatToE8Str( double val ) => val.ToString( "0.0000000E+00", System.Globalization.CultureInfo.InvariantCulture );

    public static readonly WinUSBHelper WUH = new WinUSBHelper();
    /// <summary>
    /// scBytes prefixes every single-frame OutIn485Dev write on both transports; swBytes prefixes
    /// each 10-byte chunk of a long GPIB write.
    /// </summary>
    public static readonly byte[] scBytes = new byte[] { 83, 67, 32 }; // "SC "
    public static readonly byte[] swBytes = new byte[] { 83, 87, 32 }; // "SW "

    /// <summary>
    /// Any exception from the USB lookup returns null at once and GPIB is not tried. Without a USB
    /// device, the GPIB board, the device, a device clear and a serial poll are tried in turn. Each
    /// step logs its own message and returns null on failure.
    /// </summary>
    public static LoadComms CreateLoadComms( int unlock, int gpibBoard, int gpibAddress )
      {
      IUsbDevice lUsbDev;
      try
        {
        _ = WUH.GetRalritecDevice( unlock, out lUsbDev );
        }
      catch( Exception ex )
        {
        MainWindowViewModel.LogErrorMessage( $"USB {ex.Message}" );
        return null;
        }
      if( lUsbDev != null )
        return new LoadCommsUsb( lUsbDev );

      try
        {
        // The Board object is created only to prove that the board and its driver exist; a missing
        // native driver surfaces as DllNotFoundException and gets its own message.
        _ = new Board( gpibBoard );
        }
      catch( Exception ex )
        {
        if(ex is DllNotFoundException)
          MainWindowViewModel.LogErrorMessage( $"GPIB Driver not installed" );
        else
          MainWindowViewModel.LogErrorMessage( $"GPIB Board {gpibBoard} not available" );
        return null;
        }

      Device lGpibDev;
      try
        {
        lGpibDev = new Device( gpibBoard, ( byte )gpibAddress );
        }
      catch( Exception ex )
        {
        MainWindowViewModel.LogErrorMessage( $"GPIB {ex.Message}" );
        return null;
        }

      try
        {
        lGpibDev.Clear();
        }
      catch( Exception )
        {
        MainWindowViewModel.LogErrorMessage( $"GPIB Address {gpibAddress} not available" );
        return null;
        }

      try
        {
        lGpibDev.SerialPoll();
        }
      catch( Exception ex )
        {
        MainWindowViewModel.LogErrorMessage( $"GPIB SerialPoll {ex.Message}" );
        return null;
        }

      LoadCommsGpib lGpibLoadComms = new LoadCommsGpib( lGpibDev );
      // *IDN? is sent twice and only the second reply is checked; the device is accepted only if
      // that reply contains "890", otherwise the reply is logged and null is returned.
      lGpibLoadComms.OutInDev( "*IDN?" );
      string lResponce = lGpibLoadComms.OutInDev( "*IDN?" );
      if( lResponce.Contains( "890" ) )
        {
        MainWindowViewModel.LogStatusMessage( $"GPIB {gpibBoard} {gpibAddress} *IDN? {lResponce}" );
        return lGpibLoadComms;
        }

      MainWindowViewModel.LogErrorMessage( $"GPIB *IDN? {lResponce}" );
      return null;
      }


    /// <summary>
    /// The base class has no point buffer and returns null; the USB and GPIB subclasses override
    /// this.
    /// </summary>
    public virtual Collection<Read2Point> GetRead2( ) => null;

    /// <summary>
    /// When inactive, this returns the text "Device not active" instead of sending, so callers
    /// receive it as if it were a reply. Replies containing "-999" and empty replies are logged as
    /// errors but still returned unchanged.
    /// </summary>
    public string OutIn( string outS )
      {
      if( IsActive )
        {
        PointETW.Reset();
        string lReply = OutInDev( outS );

        if(lReply.Contains( "-999" ))
          MainWindowViewModel.LogErrorMessage( $"{LogName}OutIn {outS} {lReply}" );

        if( lReply.Length == 0 )
          MainWindowViewModel.LogErrorMessage( $"{LogName}OutIn {outS} length 0" );

        MainWindowViewModel.LogErrorMessageIf( $"{LogName}OutIn {PointETW.DeltaMS}{outS} {lReply}" );

        return lReply;
        }
      return "Device not active";
      }

    /// <summary>
    /// Send without reading a reply here; any acknowledgement check lives in the transport's
    /// OutOkDev.
    /// </summary>
    public void OutOk( string outS )
      {
      if( IsActive )
        {
        PointETW.Reset();
        OutOkDev( outS );
        MainWindowViewModel.LogErrorMessageIf( $"{LogName}OutOk {PointETW.DeltaMS}{outS}" );
        }
      }

    /// <summary>
    /// Returns an empty array when inactive; a zero-length reply is logged, not thrown.
    /// </summary>
    public byte[] OutInBin( string outS )
      {
      if( IsActive )
        {
        PointETW.Reset();
        byte[] lBytes = OutInBinDev( outS );

        if( lBytes.Length == 0 )
          MainWindowViewModel.LogErrorMessage( $"{LogName}OutInBin {outS} length 0" );

        MainWindowViewModel.LogErrorMessageIf( $"{LogName}OutInBin {PointETW.DeltaMS}{outS} {lBytes.Length}" );

        return lBytes;
        }
      return Array.Empty<byte>();
      }

    public string OutIn485( string outS )
      {
      // ASCII encoding turns any character above 127 into '?'.
      byte[] lBytes = Encoding.ASCII.GetBytes( outS );

      return OutIn485( lBytes );
      }


    /// <summary>
    /// Unlike OutIn, this does not check IsActive. CR characters are trimmed from both ends of the
    /// reply. The "SC " text built here is only for the log, because each transport adds its own
    /// prefix.
    /// </summary>
    public string OutIn485( byte[] outB )
      {
      PointETW.Reset();
      string lReply = OutIn485Dev( outB ).Trim( '\r' );
      string outS = "SC " + Encoding.ASCII.GetString( outB, 0, outB.Length ).TrimEnd( '\r' );

      if( lReply.Contains( "-999" ) )
        MainWindowViewModel.LogErrorMessage( $"{LogName}OutIn485 {outS} {lReply}" );

      if( lReply.Length == 0 )
        MainWindowViewModel.LogErrorMessage( $"{LogName}OutIn485 {outS} length 0" );

      MainWindowViewModel.LogErrorMessageIf( $"{LogName}OutIn485 {PointETW.DeltaMS}{outS} {lReply}" );

      return lReply;
      }


    /// <summary>
    /// Builds a framed controller message: STX (2), 'L', the text, a two-hex-digit checksum, then
    /// ETX (3). Example: "010405" sums to 298 = 0x012A, so the checksum is "2A" and the 11 bytes
    /// are 2, 'L', "0104052A", 3.
    /// </summary>
    public static byte[] LoveControllerToByte( string outS )
      {

      int sum = 0;
      for( int i = 0; i < outS.Length; i++ )
        {
        sum += ( byte )outS[i];
        }
      // X4 gives four hex digits, and characters 2–3 are the low byte of the sum when the sum is
      // at most 0xFFFF.
      string outE = sum.ToString( "X4" ).Substring( 2, 2 );
      byte[] temp = Encoding.ASCII.GetBytes( outS + outE );

      byte[] outBytes = new byte[temp.Length + 3];
      outBytes[0] = 2;
      outBytes[1] = ( byte )'L';
      Buffer.BlockCopy( temp, 0, outBytes, 2, temp.Length );
      outBytes[outBytes.Length - 1] = 3;

      return outBytes;
      }

    /// <summary>
    /// isCold takes priority over isPositive and selects D; otherwise P or N is sent. The method
    /// always returns true, because OutOk reports problems only through the log.
    /// </summary>
    public bool DoSetAuxA( int auxNo, bool isCold, bool isPositive )
      {
      if(isCold)
        OutOk( $"AUXA {auxNo} D" );
      else
        if( isPositive )
          OutOk( $"AUXA {auxNo} P" );
        else
          OutOk( $"AUXA {auxNo} N" );

      return true;
      }

    public bool DoSetTempExternalManualMode( PLCControllerClass plc )
      {
      // Addresses below 10 are skipped and reported as success without sending anything.
      if( plc.Address < 10 )
        return true;

      string command;
         
      // The code depends on mode and model: Love1600 and Love76000 use 0405 for auto and 0406
      // otherwise, and any other model uses 0408 and 0409. Example: address 12 in auto on a
      // Love1600 sends "120405".
      if( plc.SetMode == E_PLCSetMode.Auto )
        command = ( plc.Model == E_PLCModel.Love1600 || plc.Model == E_PLCModel.Love76000 ) ? "0405" : "0408";
      else
        command = ( plc.Model == E_PLCModel.Love1600 || plc.Model == E_PLCModel.Love76000 ) ? "0406" : "0409";
     
      string cmd = $"{plc.Address:D2}{command}";

      byte[] cmdB = LoveControllerToByte( cmd );

      string reply = OutIn485( cmdB );

      // Success requires reply characters 5–6 to be "01"; a reply of five characters or fewer is
      // taken as success.
      if( reply.Length > 5 )
        if( reply.Substring( 5, 2 ) != "01" )
          {
          MainWindowViewModel.LogErrorMessage( $"doSetTempExternalManualMode {cmd} {reply}" );
          return false;
          }

      return true;

      }

    /// <summary>
    /// Writes the set point to the controller addressed by plc.Address, and returns false when the
    /// reply contains "-999" or lacks "01" at characters 5–6. Addresses below 10 are skipped as
    /// success.
    /// </summary>
    public bool DoSetTempExternal( PLCControllerClass plc )
      {
      if( plc.Address < 10)
        return true;

      int outV;
      string command;

      if( plc.SetMode == E_PLCSetMode.Auto )
        {
        // Auto mode scales by 10^Decimal and truncates, e.g. SetPoint 25.37 with Decimal 1 gives
        // 253.
        outV = ( int )( plc.SetPoint * Math.Pow(10.0,(double)plc.Decimal) );
        command = "0200";
        }
      else
        {
        // The cast happens before the multiply, so 45.7 becomes 450, not 457; the result is
        // clamped to 0–1000.
        outV = (int)plc.SetPoint * 10;
        if( outV < 0 )
          outV = 0;
        if( outV > 1000 )
          outV = 1000;
        command = ( plc.Model == E_PLCModel.Love1600 || plc.Model == E_PLCModel.Love76000 ) ? "020F" : "0266";
        }

      // Four digits of magnitude then a sign suffix: 253 gives "025300" and -50 gives "0050FF".
      // Address 12 in auto mode with 253 sends "120200025300".
      string setT = outV >= 0 ? $"{outV:D4}00" : $"{Math.Abs( outV ):D4}FF";
     
      string cmd = $"{plc.Address:D2}{command}{setT}";

      byte[] cmdB = LoveControllerToByte( cmd );

      string reply = OutIn485( cmdB );
      if(reply.Contains( "-999" ))
        {
        MainWindowViewModel.LogErrorMessage( $"doSetTempExternal {cmd} {reply}" );
        return false;
        }
      if( reply.Length > 5 )
       if(reply.Substring( 5, 2 ) != "01" )
          {
          MainWindowViewModel.LogErrorMessage( $"doSetTempExternal {cmd} {reply}" );
          return false;
          }
     
      return true;

      }


    /// <summary>
    /// The base transport methods only log that they were reached and return empty results.
    /// </summary>
    protected virtual string OutInDev( string outS )
      {
      MainWindowViewModel.LogErrorMessage( $"OutIn from Base Method {outS}" );
      return "";
      }

    protected virtual void OutOkDev( string outS )
      {
      MainWindowViewModel.LogErrorMessage( $"OutOk from Base Method {outS}" );
      }

    protected virtual byte[] OutInBinDev( string outS )
      {
      MainWindowViewModel.LogErrorMessage( $"OutInBin from Base Method {outS}" );
      return Array.Empty<byte>();
      }

    protected virtual string OutIn485Dev( byte[] outB )
      {
      MainWindowViewModel.LogErrorMessage( $"OutIn485 from Base Method {outB.Length}" );
      return "";
      }

    protected virtual string OutInClear( )
      {
      MainWindowViewModel.LogErrorMessage( $"OutInClear from Base Method" );
      return "";
      }

    /// <summary>
    /// USB transport using bulk IN endpoint 1 and OUT endpoint 2; replies arrive in packets of up
    /// to 64 bytes.
    /// </summary>
    public class LoadCommsUsb : LoadComms
      {
      public LoadCommsUsb( IUsbDevice aDev )
        {
        lDev = aDev;
        readEndpoint = lDev.OpenEndpointReader( ReadEndpointID.Ep01 );
        writeEndpoint = lDev.OpenEndpointWriter( WriteEndpointID.Ep02 );

        //Clear IN
        byte[] buff = new byte[64];
        string RX;
        int idx = 0;
        // Discards stale input: up to 10 reads with a 10 ms timeout, stopping at the first empty
        // read.
        do
          {
          int l_lastLength;
          _ = readEndpoint.Read( buff, 10, out l_lastLength );
          RX = Encoding.ASCII.GetString( buff, 0, l_lastLength ).TrimEnd( '\0' );
          idx++;
          }while( RX.Length > 0 && idx < 10 );

        // Logs manufacturer and product with two suffixes removed.
        string name = ( lDev.Info.Manufacturer + @" " + lDev.Info.Product ).Replace( " Associates", "" ).Replace( " SAI", "" );
        MainWindowViewModel.LogStatusMessage( $"USB: {name}" );

        }

      /// <summary>
      /// Fetches points in chunks of at most 50 with "READ2H start count". When CurrentREADPoint is
      /// behind ReadIndex, the device index has wrapped, so the read first goes to 99. Example:
      /// ReadIndex 90 and CurrentREADPoint 5 send "READ2H 91 9". After that, both indexes become -1
      /// and the loop ends, so the remaining points need CurrentREADPoint to be set again.
      /// </summary>
      public override Collection<Read2Point> GetRead2( )
        {
        Collection<Read2Point> lOutR2 = new Collection<Read2Point>();
        while( CurrentREADPoint != ReadIndex ) 
          {
          int ll = CurrentREADPoint;
          if( ll < ReadIndex )
            ll = 99;
          if( ll - ReadIndex > 49 )
            ll = ReadIndex + 50;

          int LinesOfPoints = ll - ReadIndex;

          PointETWU.Reset();

          string cmd = $"READ2H {ReadIndex + 1} {LinesOfPoints}";
          string reply = OutInDev( cmd );

          // Each point is six 4-hex-digit fields each followed by one separator, 30 characters,
          // minus the final separator; 9 points expect 269 characters.
          int cc = (LinesOfPoints * 30) -1;

          if( reply.Length > cc )
            MainWindowViewModel.LogErrorMessage( $"{LogName}READ2H Length {cmd} {reply} {reply.Length}" );

          // On a short reply, an empty command reads whatever is left pending, and then the chunk
          // is requested once more.
          if( reply.Length < cc )
            {

            MainWindowViewModel.LogErrorMessage( $"{LogName}READ2H Length {cmd} {reply} {reply.Length}" );

            reply = OutInDev( "" );
            MainWindowViewModel.LogErrorMessage( $"{LogName}READ2H Clear {cmd} {reply} {reply.Length}" );

            reply = OutInDev( cmd );
            MainWindowViewModel.LogErrorMessage( $"{LogName}READ2H Repeat {cmd} {reply} {reply.Length}" );
            }

          MainWindowViewModel.LogErrorMessageIf( $"{LogName}OutIn {PointETWU.DeltaMS}{cmd} {reply}" );

          // If it is still short, the points gathered so far are returned and ReadIndex stays at
          // this chunk's start, so the next call retries it.
          if( reply.Length < cc )
            return lOutR2;

          int idx = 0;
          int[] lOut = new int[6];
          while( ReadIndex != ll )
            {
            for( int hh = 0; hh < 6; hh++ )
              {
              // Fields are parsed as 16-bit hex, so values 8000–FFFF come out negative.
              lOut[hh] = Convert.ToInt16( reply.Substring( idx, 4 ), 16 );
              idx += 5;
              }
            lOutR2.Add( new Read2Point( lOut ) );
            ReadIndex++;
            }


          // Reaching 99 resets both indexes to -1, so the next command starts at index 0.
          if( ReadIndex >= 99 )
            {
            CurrentREADPoint = -1;
            ReadIndex = -1;
            }
          }

        return lOutR2;
        }

      /// <summary>
      /// An empty command skips the write and only reads. Reading continues while a packet fills
      /// all 64 bytes; a zero-length read is retried once with a 1 s timeout.
      /// </summary>
      protected override string OutInDev( string outS )
        {
        if( outS.Length > 0 )
          {
          byte[] cmdBuffer = Encoding.ASCII.GetBytes( outS );
          _ = writeEndpoint.Write( cmdBuffer, 1000, out _ );
          }

        byte[] buff = new byte[64];
        string RX;
        string RV = "";
        do
          {
          _ = readEndpoint.Read( buff, 1000, out int l_lastLength );
          if( l_lastLength == 0 )
            {
            if( TestBench )
              MainWindowViewModel.LogErrorMessage( $"{LogName}OutIn {outS} length 0" );
            _ = readEndpoint.Read( buff, 1000, out l_lastLength );
            if( TestBench )
              MainWindowViewModel.LogErrorMessage( $"{LogName}OutIn Reread {outS} {l_lastLength}" );
            }

          if( l_lastLength == 0 )
            MainWindowViewModel.LogErrorMessage( $"{LogName}OutIn Reread {outS} {l_lastLength}" );

          // Trailing nulls are trimmed before the length test, so a full packet ending in nulls
          // also ends the loop.
          RX = Encoding.ASCII.GetString( buff, 0, l_lastLength ).TrimEnd( '\0' );
          RV += RX;
          } while( RX.Length == 64 );

        return RV;
        }

      /// <summary>
      /// Prefixes "SC " and sends the bytes in one write. Every 0 byte goes out as 0x80, and 0x80
      /// in the reply is turned back into 0. Reading follows the same 64-byte packet loop as
      /// OutInDev.
      /// </summary>
      protected override string OutIn485Dev( byte[] outB )
        {
        byte[] cmdBytes = new byte[scBytes.Length + outB.Length];
        Buffer.BlockCopy( scBytes, 0, cmdBytes, 0, scBytes.Length );
        Buffer.BlockCopy( outB, 0, cmdBytes, scBytes.Length, outB.Length );

        if(cmdBytes.Length != 0)
          {
          for( int i = 0; i < cmdBytes.Length; i++)
            if( cmdBytes[i] == 0 )
              cmdBytes[i] = 0x80;
          _ = writeEndpoint.Write( cmdBytes, 1000, out _ );
          }


        string RV = "";
        byte[] buff = new byte[64];
        string RX;
        do
          {
          _ = readEndpoint.Read( buff, 1000, out int l_lastLength );
          if( l_lastLength == 0 )
            {
            if( TestBench )
              MainWindowViewModel.LogErrorMessage( $"{LogName}OutIn485 {outB} length 0" );
            _ = readEndpoint.Read( buff, 1000, out l_lastLength );
            if( TestBench )
              MainWindowViewModel.LogErrorMessage( $"{LogName}OutIn485 Reread {outB} {l_lastLength}" );
            }

          if( l_lastLength == 0 )
            MainWindowViewModel.LogErrorMessage( $"{LogName}OutIn485 Reread {outB} {l_lastLength}" );

          for( int i = 0; i < l_lastLength; i++ )
            if( buff[i] == 0x80 )
              buff[i] = 0;

          RX = Encoding.ASCII.GetString( buff, 0, l_lastLength ).TrimEnd( '\0' );

          RV += RX;
          } while( RX.Length == 64 );

        return RV;
        }

      /// <summary>
      /// The device is expected to answer exactly "OK"; any other reply is logged but not thrown.
      /// </summary>
      protected override void OutOkDev( string outS )
        {
        string rV = OutInDev( outS );

        if(rV != "OK" )
          MainWindowViewModel.LogErrorMessage( $"{LogName}OutOK {outS} {rV}" );
        }

      readonly IUsbDevice lDev;
      readonly UsbEndpointReader readEndpoint;
      readonly UsbEndpointWriter writeEndpoint;
      readonly DeltaTimer PointETWU = new();
      }

    public class LoadCommsGpib : LoadComms
      {
      /// <summary>
      /// A 3 s I/O timeout; writes end with EOI. The newline (0x0A) is set as end-of-string for
      /// writes, but reads are not ended by it, so binary replies containing 0x0A are read whole.
      /// </summary>
      public LoadCommsGpib( Device aDev )
        {
        gpibDev = aDev;
        gpibDev.ReaddressingEnabled = true;
        gpibDev.IOTimeout = TimeoutValue.T3s;
        gpibDev.EndOfStringCharacter = 0x0a;
        gpibDev.SetEndOnEndOfString = true;
        gpibDev.TerminateReadOnEndOfString = false;
        gpibDev.SetEndOnWrite = true;
        }

      /// <summary>
      /// Like the USB version, but it wraps at 999, asks for at most 79 points with "READ2B" and a
      /// three-digit start, and receives binary data. A short reply returns null and discards any
      /// points read in earlier chunks of this call, so callers must handle null. Example:
      /// ReadIndex 0 and CurrentREADPoint 100 send "READ2B 001 79".
      /// </summary>
      public override Collection<Read2Point> GetRead2( )
        {
        Collection<Read2Point> lOutR2 = new Collection<Read2Point>();
        while( CurrentREADPoint != ReadIndex )
          {
          int ll = CurrentREADPoint;
          if( ll < ReadIndex )
            ll = 999;
          if( ll - ReadIndex > 79 )
            ll = ReadIndex + 79;

          int LinesOfPoints = ll - ReadIndex;

          string cmd = $"READ2B {ReadIndex + 1:D3} {LinesOfPoints}";

          DeltaTimerLC.Reset();
          byte[] gpibByte = OutInBinDev( cmd );

          // Six 16-bit values per point is 12 bytes, so 79 points need 948 bytes.
          int B4 = (LinesOfPoints * 12);

          if( gpibByte.Length > B4 )
            MainWindowViewModel.LogErrorMessage( $"{LogName}READ2B Length {cmd} {gpibByte.Length} {LinesOfPoints * 12}" );
          if( gpibByte.Length < B4 )
            {
            MainWindowViewModel.LogErrorMessage( $"{LogName}READ2B Length {cmd} {gpibByte.Length} {LinesOfPoints * 12}" );
            return null;
            }
          MainWindowViewModel.LogErrorMessageIf( $"{LogName}OutIn {DeltaTimerLC.DeltaMS}{cmd} {gpibByte.Length}" );

          int idxB = 0;
          while( ReadIndex != ll )
            {
            int[] lOut = new int[6];
            for( int hh = 0; hh < 6; hh++ )
              {
              // BitConverter reads host order and ReverseEndianness swaps it, so on a
              // little-endian host the device's big-endian signed values are decoded correctly.
              lOut[hh] = BinaryPrimitives.ReverseEndianness( BitConverter.ToInt16( gpibByte, idxB ) );
              idxB += 2;
              }
            lOutR2.Add( new Read2Point( lOut ) );
            ReadIndex++;
            }
          if( ReadIndex >= 999 )
            {
            CurrentREADPoint = -1;
            ReadIndex = -1;
            }
          }
        return lOutR2;
        }

      static bool TestBit(byte b, int pos)
        {
        return ( ( b & ( 1 << pos ) ) != 0);
        }

      /// <summary>
      /// Polls the status byte every 1 ms until bit 0 is set, giving up after about 100 polls.
      /// Callers discard the result, so a timeout only logs and the write still goes ahead.
      /// </summary>
      bool WaitForRSP()
        {
        byte temp;
        int timeOut = 0;
        do
          {
          Thread.Sleep( 1 );
          temp = (byte)gpibDev.SerialPoll();
          timeOut++;
          if( timeOut > 100 )
            {
            MainWindowViewModel.LogErrorMessage( $"{LogName}WaitforRSP timeout" );
            return false;
            }
          }
        while( !TestBit( temp, 0 ) );
        return true;
        }

      /// <summary>
      /// Any exception is logged and returns an empty array.
      /// </summary>
      protected override byte[] OutInBinDev( string outS )
        {
        try
          {
          _ = WaitForRSP();
          gpibDev.Write( outS );
          return gpibDev.ReadByteArray();
          }
        catch( Exception ex )
          {
          MainWindowViewModel.LogErrorMessage( $"{LogName}OutInBin {outS} {ex.Message}" );
          }

        return Array.Empty<byte>();
        }

      /// <summary>
      /// Decodes as UTF-8 and strips trailing null, CR and LF characters.
      /// </summary>
      protected override string OutInDev( string outS )
        {
        byte[] lArray = OutInBinDev( outS );
        char[] cs = new[] { '\0', '\r', '\n' };
        return Encoding.UTF8.GetString( lArray, 0, lArray.Length ).TrimEnd( cs );
        }

      protected override void OutOkDev( string outS )
        {
        try
          {
          _ = WaitForRSP();
          gpibDev.Write( outS );
          }
        catch( Exception ex )
          {
          MainWindowViewModel.LogErrorMessage( $"{LogName}OutOk {outS} {ex.Message}" );
          }
        }

      /// <summary>
      /// Frames shorter than 14 bytes go out as one "SC " write whose reply is read directly.
      /// Longer frames are sent as "SW " chunks of 10 bytes each, then "SX" is sent and "SR" reads
      /// the reply. Example: 23 bytes are sent as chunks of 10, 10 and 3.
      /// </summary>
      protected override string OutIn485Dev( byte[] outB )
        {
        try
          {
          if( outB.Length < 14 )
            {
            byte[] cmdBytes = new byte[scBytes.Length + outB.Length];
            Buffer.BlockCopy( scBytes, 0, cmdBytes, 0, scBytes.Length );
            Buffer.BlockCopy( outB, 0, cmdBytes, scBytes.Length, outB.Length );
            // A trailing CR is replaced by 0xA0; otherwise 0xB0 is appended, so every write ends
            // in one of these two markers.
            if( cmdBytes[cmdBytes.Length - 1] == '\r' )
              cmdBytes[cmdBytes.Length - 1]  = 0xa0;
            else
              {
              Array.Resize( ref cmdBytes, cmdBytes.Length + 1 );
              cmdBytes[cmdBytes.Length - 1]  = 0xb0;
              }
            _ = WaitForRSP();
            gpibDev.Write( cmdBytes );
            byte[] revB = gpibDev.ReadByteArray();
            // 0x80 in the reply is turned back into 0, as on USB.
            for( int i = 0; i < revB.Length; i++ )
              if( revB[i] == 0x80 )
                revB[i] = 0;
            char[] cs = new[] { '\0', '\r', '\n' };
            return Encoding.UTF8.GetString( revB, 0, revB.Length ).TrimEnd( cs );
            }
          else
            {
            int lBits = outB.Length;
            int lPos = 0;
            while( lPos < lBits )
              {
              byte[] cmdBytes;
              if( ( lBits - lPos ) > 10 )
                {
                cmdBytes = new byte[swBytes.Length + 10];
                Buffer.BlockCopy( swBytes, 0, cmdBytes, 0, swBytes.Length );
                Buffer.BlockCopy( outB, lPos, cmdBytes, swBytes.Length, 10);
                lPos += 10;
                }
              else
                {
                int LC = lBits - lPos;
                if( LC > 10 )
                  LC = 10;
                cmdBytes = new byte[swBytes.Length + LC];
                Buffer.BlockCopy( swBytes, 0, cmdBytes, 0, swBytes.Length );
                Buffer.BlockCopy( outB, lPos, cmdBytes, swBytes.Length, LC);
                // Setting lPos past the end ends the loop after the last chunk.
                lPos = lBits + 1;
                }
              if( cmdBytes[cmdBytes.Length - 1] == '\r' )
                cmdBytes[cmdBytes.Length - 1] = 0xa0;
              else
                {
                Array.Resize( ref cmdBytes, cmdBytes.Length + 1 );
                cmdBytes[cmdBytes.Length - 1] = 0xb0;
                }
              _ = WaitForRSP();
              gpibDev.Write( cmdBytes );
              }
            OutOkDev( "SX" );
            return OutInDev( "SR" );
            }
          }
        catch( Exception ex )
          {
          MainWindowViewModel.LogErrorMessage( LogName + "OutIn485 " + ex.Message );
          }

        return "";
        }
      readonly Device gpibDev;
      readonly DeltaTimer DeltaTimerLC = new DeltaTimer();
      }
    }
  }
