/*
 * Describes one controller board by its type, link medium, firmware version, serial and bootloader
 * flag. It can be built from explicit values, by copying another instance, or by parsing an
 * identification string. The string constructor picks one of three parsers by the string's shape,
 * and each parser fills the fields through FillDeviceType, FillDeviceMedia and FlashVer.Find.
 * GetFullDescription writes the fields back in the "USB: " comma layout, which the string
 * constructor reads again, so the name tables in FillDeviceType and GetFullDescription must stay
 * paired. Equality matches type, medium and the low 24 serial bits, while sorting uses type,
 * medium and the full serial.
 */
using System;
using ZennoRix.Tools;
using System.Runtime.CompilerServices;

namespace ZennoRix.Devices {
  public class DevDescr: IComparable {
    // Private fields
    private DevTypes mType;
    private DevMediaType mMediaType;
    private UInt32 mSerial;
    /// <summary>
    /// Text form of the serial. It can hold non-hex text, because the FTDI and PLCMLPT/PLCM4x
    /// parses keep only the text and leave mSerial at 0. It is "#N/A" when the offline string has
    /// no parentheses.
    /// </summary>
    private string mSerialStr;
    private FlashVer mVersion;
    protected bool mBootloader;
    /// <summary>
    /// Holds the parsed input string, an empty string for the uint constructor, or the generated
    /// full description for the string-serial constructor.
    /// </summary>
    string mOriginalString;
    //
    // Public properties
    //
    public DevTypes Type {
      [MethodImpl(MethodImplOptions.NoInlining)]
      get { return mType; }
    }
    //
    [MethodImpl(MethodImplOptions.NoInlining)]
    private DevFamily TypeToFamily(DevTypes o) {
      // Groups device types into families for the Family property; types with no case here, PLX1
      // among them, give Unknown.
      switch (o) {
        case DevTypes.Pendant: return DevFamily.Pendant;
        case DevTypes.TH1:
        case DevTypes.THC_THC1:
        case DevTypes.THC_THC2:
        case DevTypes.THC_THC3: return DevFamily.THC;
        case DevTypes.GC1: return DevFamily.Gordeo;
        case DevTypes.PLCM4x:
        case DevTypes.PLCMLPT:
        case DevTypes.PLCMLPT2:
        case DevTypes.PLCME1:
        case DevTypes.PLCME1b:
        case DevTypes.PLCME3:
        case DevTypes.PLC230:
        case DevTypes.PLCME4:
        case DevTypes.PLCME5:
        case DevTypes.PX1: return DevFamily.PLCM;
        case DevTypes.PLD880_G2:
        case DevTypes.PLDS880:
        case DevTypes.PLD545_G4:
        case DevTypes.PLD8220_G3:
        case DevTypes.PLS15220:
        case DevTypes.PLDS880_L4:
        case DevTypes.PLD1090S:
        case DevTypes.PLDB2080:
        case DevTypes.PLDB2080S: return DevFamily.PLD;
        case DevTypes.PLCS_L: return DevFamily.PLCS;
        case DevTypes.PLC002: return DevFamily.PLC002;
        case DevTypes.PLC001: return DevFamily.PLC001;
        default: return DevFamily.Unknown;
      };
    }
    //
    [MethodImpl(MethodImplOptions.NoInlining)]
    public DevDescr(DevDescr aSrc) {
      // A null aSrc throws on this first field access.
      mType = aSrc.mType;
      mSerial = aSrc.mSerial;
      // Builds a new FlashVer from the source's integer version instead of assigning the source's
      // field.
      mVersion = new FlashVer(aSrc.mVersion.VerInt);
      mMediaType = aSrc.mMediaType;
      mBootloader = aSrc.mBootloader;
      mSerialStr = aSrc.mSerialStr;
      mOriginalString = aSrc.mOriginalString;
      //
    }
    //
    [MethodImpl(MethodImplOptions.NoInlining)]
    public DevDescr(DevTypes a_type, DevMediaType a_media, FlashVer a_version, uint a_serial, bool a_bootloader) {
      //
      mType = a_type;
      mMediaType = a_media;
      mVersion = a_version;
      mSerial = a_serial;
      // Eight upper-case hex digits with leading zeros, so 0xABCD becomes "0000ABCD", the form the
      // parsers read back with Convert.ToUInt32(..., 16).
      mSerialStr = a_serial.ToString("X8");
      mBootloader = a_bootloader;
      //
      mOriginalString = "";
    }
    //
    [MethodImpl(MethodImplOptions.NoInlining)]
    public DevDescr(DevTypes a_type, DevMediaType a_media, FlashVer a_version, string a_serial, bool a_bootloader) {
      //
      mType = a_type;
      mMediaType = a_media;
      mVersion = a_version;
      // The numeric serial is not parsed from the text, so Serial is 0, and Equals treats two such
      // objects with the same type and medium as equal whatever their serial text.
      mSerial = 0;
      mSerialStr = a_serial;
      mBootloader = a_bootloader;
      //
      mOriginalString = this.FullDescription;
      //
    }
    //
    [MethodImpl(MethodImplOptions.NoInlining)]
    public DevDescr(string aIdString) {
      mOriginalString = aIdString;
      try {
        // Set first because only the VCP parser assigns the medium; the other two paths leave it
        // Unknown.
        mMediaType = DevMediaType.Unknown;
        // A "USB: " prefix means the layout GetFullDescription writes. Otherwise, a comma after
        // the first character means the online comma list, and anything else is read as free-form
        // offline text. A comma at index 0 therefore falls through to the offline parser.
        if (aIdString.StartsWith("USB: ")) {
          FillInfoVCPOffline(aIdString);
        }
        else if (aIdString.IndexOf(',') > 0) {
          FillInfoUSBOnline(aIdString);
        }
        else
          FillInfoUSBOffline(aIdString);
      }
      catch {
        // Any parse error ends here and marks the device Unknown: a missing field, a bad hex
        // serial, or a null string (StartsWith throws inside the try). Fields assigned before the
        // error keep their values.
        mType = DevTypes.Unknown;
      }
    }
    //
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void FillInfoUSBOffline(string o) {
      mType = FillDeviceType(o);
      mVersion = FlashVer.Find(o);
      // A "BL" anywhere in the text, not just in the type name, sets the bootloader flag.
      mBootloader = (o.IndexOf("BL") >= 0);
      //
      int pi = o.IndexOf('(');
      int pf = o.IndexOf(')');
      //
      if (pi >= 0 && pf >= 0)
      {
        // The serial is the text between the first '(' and the first ')', read as hex, so
        // "(1A2B3C4D)" gives 0x1A2B3C4D. If ')' comes first, the Substring length is negative and
        // the exception reaches the constructor's catch.
        mSerialStr = o.Substring(pi + 1, pf - pi - 1);
        mSerial = System.Convert.ToUInt32(mSerialStr, 16);
      }
      else
      {
        mSerialStr = "#N/A";
        mSerial = 0;
      }
    }
    //
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void FillInfoUSBOnline(string o) {
      // Field 0 holds the type name and any "BL" marker, field 1 the hex serial, and field 2 the
      // version. Field 3 holds the serial text for PLCMLPT and PLCM4x.
      var aTags = o.Split(new char[]{','});
      mType = FillDeviceType(aTags[0]);
      mVersion = FlashVer.Find(aTags[2]);
      mBootloader = (aTags[0].IndexOf("BL")>=0);
      // For PLCMLPT and PLCM4x the serial is kept only as text with mSerial 0. Such strings need
      // at least four fields, otherwise the index error goes to the constructor's catch.
      mSerialStr = ((mType == DevTypes.PLCMLPT || mType == DevTypes.PLCM4x) ? aTags[3].Trim() : aTags[1].Trim());
      mSerial = (mType == DevTypes.PLCMLPT || mType == DevTypes.PLCM4x) ? 0 : System.Convert.ToUInt32(mSerialStr, 16);
    }
    //
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void FillInfoVCPOffline(string o) {
      // Splitting "USB: ,PLCM-E3,VCP,V,0000ABCD" gives "USB: " at index 0, then type, medium,
      // version and serial at indexes 1 to 4. The bootloader flag is not read here and stays
      // false.
      var aTags = o.Split(new char[] { ',' });
      mType = FillDeviceType(aTags[1]);
      mMediaType = FillDeviceMedia(aTags[2]);
      mVersion = FlashVer.Find(aTags[3]);
      mSerialStr = aTags[4].Trim();
      // A VCP (FTDI) serial is kept as text only, with mSerial 0; every other medium must carry a
      // hex serial or the parse throws.
      mSerial = (mMediaType == DevMediaType.FTDI) ? 0 : System.Convert.ToUInt32(mSerialStr, 16);
    }
    //
    [MethodImpl(MethodImplOptions.NoInlining)]
    private DevMediaType FillDeviceMedia(string o) {
      string t;
      // Names are compared after trimming, exactly and case-sensitively. "VCP" maps to FTDI,
      // mirroring the names GetFullDescription writes.
      if ((t = o.Trim()) == "ETHERNET")
        return DevMediaType.Ethernet;
      else if (t == "VCP")
        return DevMediaType.FTDI;
      else if (t == "UART")
        return DevMediaType.UART;
      else if (t == "USB")
        return DevMediaType.USB;
      else return DevMediaType.Unknown;
    }
    //
    [MethodImpl(MethodImplOptions.NoInlining)]
    private DevTypes FillDeviceType(string o) {
      // Order matters because every test is a substring match. "PLCMLPT2" is tested before
      // "PLCMLPT-", "PLCM-E1b" before "PLCM-E1", "PLDS880 L4" before "PLDS880" and "PLDB2080S"
      // before "PLDB2080", so the longer names are not caught by the shorter ones.
      if (o.IndexOf("PLCM-4x") >= 0) {
        return DevTypes.PLCM4x;
      }
      else if (o.IndexOf("PLCMLPT2") >= 0) {
        return DevTypes.PLCMLPT2;
      }
      else if (o.IndexOf("PLCMLPT-") >= 0) {
        return DevTypes.PLCMLPT;
      }
      else if (o.IndexOf("PLCM-E1b") >= 0) {
        return DevTypes.PLCME1b;
      }
      else if (o.IndexOf("PLCM-E1") >= 0) {
        return DevTypes.PLCME1;
      }
      else if (o.IndexOf("PLCME1") >= 0) {
        // The spelling without the hyphen also maps to PLCME1.
        return DevTypes.PLCME1;
      }
      else if (o.IndexOf("PLCM-E3") >= 0) {
        return DevTypes.PLCME3;
      }
      else if (o.IndexOf("PLCM-E4") >= 0) {
        return DevTypes.PLCME4;
      }
      else if (o.IndexOf("PLCM-E5") >= 0) {
        return DevTypes.PLCME5;
      }
      else if (o.IndexOf("PLC230 ") >= 0) {
        // The trailing space matches the "PLC230 " name that GetFullDescription writes.
        return DevTypes.PLC230;
      }
      else if (o.IndexOf("PLCM-P") >= 0) {
        return DevTypes.Pendant;
      }
      else if (o.IndexOf("TH1") >= 0) {
        return DevTypes.TH1;
      }
      else if (o.IndexOf("TH1 ") >= 0) {
        return DevTypes.TH1;
      }
      else if (o.IndexOf("THC_THC1") >= 0) {
        return DevTypes.THC_THC1;
      }
      else if (o.Trim().IndexOf("THC_THC1") >= 0) {
        return DevTypes.THC_THC1;
      }
      else if (o.Trim().StartsWith("THC_THC1")) {
        return DevTypes.THC_THC1;
      }
      else if (o.IndexOf("THC_THC2") >= 0) {
        return DevTypes.THC_THC2;
      }
      else if (o.IndexOf("THC_THC3") >= 0) {
        return DevTypes.THC_THC3;
      }
      else if (o.IndexOf("PLCM-GC1") >= 0) {
        return DevTypes.GC1;
      }
      else if (o.IndexOf("PLX1") >= 0) {
        return DevTypes.PLX1;
      }
      else if (o.IndexOf("PLD880G2") >= 0) {
        return DevTypes.PLD880_G2;
      }
      else if (o.IndexOf("PLDS880 L4") >= 0) {
        return DevTypes.PLDS880_L4;
      }
      else if (o.IndexOf("PLDS880") >= 0) {
        return DevTypes.PLDS880;
      }
      else if (o.IndexOf("PLD8220G3") >= 0) {
        return DevTypes.PLD8220_G3;
      }
      else if (o.IndexOf("PLD545G4") >= 0) {
        return DevTypes.PLD545_G4;
      }
      else if (o.IndexOf("PLS15220") >= 0) {
        return DevTypes.PLS15220;
      }
      else if (o.IndexOf("PLCS-L") >= 0) {
        return DevTypes.PLCS_L;
      }
      else if (o.IndexOf("PLC002") >= 0) {
        return DevTypes.PLC002;
      }
      else if (o.IndexOf("PLC001") >= 0) {
        return DevTypes.PLC001;
      }
      else if (o.IndexOf("PX1") >= 0) {
        return DevTypes.PX1;
      }
      else if (o.IndexOf("PLD1090S") >= 0) {
        return DevTypes.PLD1090S;
      }
      else if (o.IndexOf("PLDB2080S") >= 0) {
        return DevTypes.PLDB2080S;
      }
      else if (o.IndexOf("PLDB2080") >= 0) {
        return DevTypes.PLDB2080;
      }
      else return DevTypes.Unknown;
    }
    //
    [MethodImpl(MethodImplOptions.NoInlining)]
    private string GetFullDescription() {
      //
      string aType, aMedia;
      // Types without a name here, Unknown included, return the bare text "Unknown", which the
      // string constructor reads back as type Unknown.
      switch (mType) {
        case DevTypes.PLCMLPT: aType = "PLCMLPT-"; break;
        case DevTypes.PLCMLPT2: aType = "PLCMLPT2"; break;
        case DevTypes.PLCME1: aType = "PLCM-E1"; break;
        case DevTypes.PLCME1b: aType = "PLCM-E1b"; break;
        case DevTypes.PLCME3: aType = "PLCM-E3"; break;
        case DevTypes.PLC230: aType = "PLC230 "; break;
        case DevTypes.Pendant: aType = "PLCM-P"; break;
        case DevTypes.GC1: aType = "PLCM-GC1"; break;
        case DevTypes.PLCME4: aType = "PLCM-E4"; break;
        case DevTypes.PLD880_G2: aType = "PLD880G2"; break;
        case DevTypes.THC_THC1: aType = "THC_THC1"; break;
        case DevTypes.PLDS880: aType = "PLDS880"; break;
        case DevTypes.PLD545_G4: aType = "PLD545G4"; break;
        case DevTypes.PLX1: aType = "PLX1"; break;
        case DevTypes.PLD8220_G3: aType = "PLD8220G3"; break;
        case DevTypes.PLCS_L: aType = "PLCS-L"; break;
        case DevTypes.PLC002: aType = "PLC002"; break;
        case DevTypes.PLC001: aType = "PLC001"; break;
        case DevTypes.PLCME5: aType = "PLCM-E5"; break;
        case DevTypes.PLDS880_L4: aType = "PLDS880 L4"; break;
        case DevTypes.PX1: aType = "PX1"; break;
        case DevTypes.THC_THC3: aType = "THC_THC3"; break;
        case DevTypes.PLD1090S: aType = "PLD1090S"; break;
        case DevTypes.PLDB2080S: aType = "PLDB2080S"; break;
        case DevTypes.THC_THC2: aType = "THC_THC2"; break;
        case DevTypes.PLDB2080: aType = "PLDB2080"; break;
        case DevTypes.TH1: aType = "TH1 "; break;
        case DevTypes.PLCM4x: aType = "PLCM-4x"; break;
        case DevTypes.PLS15220: aType = "PLS15220"; break;
        default: return "Unknown";
      };
      //
      switch (mMediaType) {
        case DevMediaType.FTDI: aMedia = "VCP"; break;
        case DevMediaType.USB: aMedia = "USB"; break;
        case DevMediaType.UART: aMedia = "UART"; break;
        case DevMediaType.Ethernet: aMedia = "ETHERNET"; break;
        // An unrecognised medium leaves an empty field, which FillDeviceMedia reads back as
        // Unknown.
        default: aMedia = ""; break;
      };
      //
      // The layout the string constructor reads back: "USB: " prefix, then comma fields.
      return "USB: ," + aType + "," + aMedia + "," + mVersion.VerStr + "," + mSerialStr;
    }
    //
    public string OriginalString {
      [MethodImpl(MethodImplOptions.NoInlining)]
      get { return mOriginalString; }
    }
    public uint VerInt {
      [MethodImpl(MethodImplOptions.NoInlining)]
      get { return mVersion.VerInt; }
    }
    public string VerStr {
      [MethodImpl(MethodImplOptions.NoInlining)]
      get { return mVersion.VerStr; }
    }
    //
    public uint Serial  { get { return mSerial; } }
    public string SerialStr { get { return mSerialStr; } }
    public DevMediaType MediaType { get { return mMediaType; } }

    /// <summary>
    /// ToString reads this property, so an override in a derived class decides whether the "BL-"
    /// prefix appears.
    /// </summary>
    public virtual bool BLMode {
      get {return mBootloader;}
      set {}
    }
    //
    public DevFamily Family {get {return TypeToFamily(mType);} }
    public string FullDescription { [MethodImpl(MethodImplOptions.NoInlining)] get { return GetFullDescription(); } }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override string ToString() {
      // Example: "USB: ,PLCM-E3,VCP,V,0000ABCD" becomes "PLCM-E3,VCP,V,0000ABCD", or
      // "BL-PLCM-E3,VCP,V,0000ABCD" in bootloader mode.
      var o = FullDescription.Replace("USB: ,", "");
      return BLMode ? "BL-" + o : o;
    }
    int IComparable.CompareTo(object obj) {
      // The cast throws InvalidCastException for other types, and a null obj throws on the first
      // field access below.
      DevDescr o = (DevDescr)obj;
      // Orders by the enum values of type, then medium, then the full 32-bit serial, without the
      // 24-bit mask that Equals applies.
      if (mType > o.mType)
        return 1;
      if (mType < o.mType)
        return -1;
      if (mMediaType > o.mMediaType)
        return 1;
      if (mMediaType < o.mMediaType)
        return -1;
      if (mSerial > o.mSerial)
        return 1;
      if (mSerial < o.mSerial)
        return -1;
      return 0;
    }
    //
    public override bool Equals(object obj) {
      if (obj is DevDescr) {
        DevDescr aDesc = (DevDescr) obj;
        UInt32 mask = UInt32.MaxValue;
        // When either serial has a zero top byte, only the low 24 bits are compared. So 0x01ABCDEF
        // and 0x00ABCDEF are equal, while 0x01ABCDEF and 0x02ABCDEF are not.
        if ((aDesc.Serial & 0xFF000000) == 0 || (mSerial & 0xFF000000) == 0)
          mask = 0x00FFFFFF;

        if (mType != aDesc.Type)
          return false;
        if (mMediaType != aDesc.MediaType)
          return false;
        if ((mSerial & mask) != (aDesc.Serial & mask))
          return false;

        return true;
      }
      return false;
    }
    //
    public bool Equals(object obj, bool ignoreMediaType) {
      if (!(obj is DevDescr))
        return false;
      //
      DevDescr aDesc = (DevDescr)obj;
      UInt32 mask = UInt32.MaxValue;
      if ((aDesc.Serial & 0xFF000000) == 0 || (mSerial & 0xFF000000) == 0)
        mask = 0x00FFFFFF;

      // Uses the same serial mask as Equals(object). With ignoreMediaType true, one device seen
      // over two different media still matches.
      bool aResult = (mType == aDesc.Type) && (mSerial & mask) == (aDesc.Serial & mask);
      //
      if (ignoreMediaType)
        return aResult;
      //
      if (aResult)
        return mMediaType == aDesc.MediaType;
      else
        return false;
    }
    //
    public override int GetHashCode() {
      // Only what Equals always compares: type, media and the low 24 bits of the serial.
      return ((int)mType * 31 + (int)mMediaType) * 31 + (int)(mSerial & 0x00FFFFFF);
    }
  }
}
