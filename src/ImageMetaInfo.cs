namespace ClassLibrarySD
{
    /// <summary>
    /// Per-channel values stay 0 until set.
    /// </summary>
    public class BayerInformation
    {
        public double bayerRed;
        public double bayerGreen;
        public double bayerBlue;
        public BayerInformation() { }
    }
    public class GammaInformation
    {
        public double gammaRed;
        public double gammaGreen;
        public double gammaBlue;
        public GammaInformation() { }
    }
    /// <summary>
    /// A and B are the scaling pair for A/D results; nothing here checks them.
    /// </summary>
    public class analogConverterInformation
    {
        public double m_AnalogConverterA;
        public double m_AnalogConverterB;
        public string m_AnalogConverterUnit;         //represents scaling unit of A/D conversion result 
        public string m_AnalogConverterFormat;       //analog converter format string according to C printf
        public bool m_IOsAvailable;
        public analogConverterInformation() { }
    }
    public class ExportInformation
    {
        public string cameraName;
        public string exportDirectory;
        public ImageFormats format;
        public int frameRate;
        public string manufacturer;
        public string model;
        public int shutterTime;
        public int sizeX;
        public int sizeY;
        public int stride;
        public string firmware;
        public string serialnumber;

        public int offsetX;
        public int offsetY;
        public BayerInformation bayerInfo;
        public GammaInformation gammaInfo;
        public analogConverterInformation analogConverterInfo;
        public double timerBasis;

        public string recordStartTime;
        public string recordInfo;
        public string CompleteFixedInfoPart;

        public int numberOfSequences;
        public int[] firstFrameInSequence;
        public int[] numberOfFramesInSequence;
        public int[] triggerOnFrameInSequence;
        public int[] triggerTimeStampInSequence;


        /// <summary>
        /// Each per-sequence array has 16 entries, the same bound as the sequence arrays in
        /// CubeSdCard. The nested info objects are created here; the string fields stay null.
        /// </summary>
        public ExportInformation()
        {
            firstFrameInSequence = new int[16];            //considering that we do not use Multi seq in FC or CL
            numberOfFramesInSequence = new int[16];        //considering that we do not use Multi seq in FC or CL
            triggerOnFrameInSequence = new int[16];        //considering that we do not use Multi seq in FC or CL
            triggerTimeStampInSequence = new int[16];      //considering that we do not use Multi seq in FC or CL

            format=new ImageFormats();
            bayerInfo = new BayerInformation();
            gammaInfo = new GammaInformation();
            analogConverterInfo = new analogConverterInformation();
        }
    };
}
