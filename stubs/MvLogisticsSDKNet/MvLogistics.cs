// Stand-in for the MvLogisticsSDKNet SDK wrapper and the code-reading cameras behind it, which are
// the maker's and not available here. It holds only what BasicDemo's Program.cs uses. What the
// cameras see comes from a scene file, MvLogisticsScene.xml in the working directory: which cameras
// are present, and what each trigger window delivers (a package, a no-read, or nothing).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Xml.Linq;

namespace MvLogisticsSDKNet
{
    public class MvLogistics
    {
        public const int MV_LGS_OK = 0;
        private const int MV_LGS_E_HANDLE = unchecked((int)0x80000001);    // no handle
        private const int MV_LGS_E_CONFIG = unchecked((int)0x80000002);    // missing or malformed file
        private const int MV_LGS_E_CALLORDER = unchecked((int)0x80000003); // not loaded or not started
        private const uint MV_LGS_EXCEPTION_OFFLINE = 0x00000001;
        private const int Version = 0x01000000; // V1.0.0.0: major<<24 | minor<<16 | revision<<8 | build
        private const string SceneFile = "MvLogisticsScene.xml";

        private const int MaxCameras = 16;
        private const int MaxCodeLists = 4;
        private const int MaxCodes = 8;
        private const int MaxCodeLength = 64;
        private const int MaxWaybills = 4;
        private const int MaxOcrRows = 8;
        private const int MaxText = 64;

        public enum MVLGS_CAM_TYPE { Unknown, AreaScan, LineScan }
        public enum MVLGS_CODE_TYPE { Unknown, Code128, Code39, Ean13, Interleaved2of5, QrCode, DataMatrix }

        public delegate void cbOutputdelegate(IntPtr pstPackageInfo, IntPtr pUser);
        public delegate void cbExceptiondelegate(ref MVLGS_EXCEPTION_INFO pstExceptionInfo, IntPtr pUser);
        public delegate void cbNoReaddelegate(IntPtr pstNoReadInfo, IntPtr pUser);
        public delegate void cbTriggerOutputdelegate(ref MVLGS_TRIGGER_INFO pstTriggerInfo, IntPtr pUser);

        [StructLayout(LayoutKind.Sequential)]
        public struct MVLGS_IMAGE_INFO
        {
            public uint nWidth;
            public uint nHeight;
            public uint nTriggerIndex;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct MVLGS_IMAGE_OUTPUT_INFO
        {
            public MVLGS_IMAGE_INFO stImage;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = MaxText)] public string strSerialNumber;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct MVLGS_CODE_QUALITY
        {
            public int nOverQuality;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct MVLGS_CODE_INFO
        {
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = MaxCodeLength)] public byte[] strCode;
            public MVLGS_CODE_TYPE enBarType;
            public int nAngle;
            public bool bCodeQualityEnable;
            public MVLGS_CODE_QUALITY stCodeQuality;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct MVLGS_WAYBILL_INFO
        {
            public IntPtr pImageWaybill;
            public uint nImageLen;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct MVLGS_OCR_INFO
        {
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = MaxText)] public string strOcr;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct MVLGS_CODE_LIST
        {
            public MVLGS_IMAGE_INFO stImage;
            public uint nCodeNum;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = MaxCodes)] public MVLGS_CODE_INFO[] stCodeInfo;
            public uint nWaybillNum;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = MaxWaybills)] public MVLGS_WAYBILL_INFO[] stWaybillInfo;
            public uint nOcrRowNum;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = MaxOcrRows)] public MVLGS_OCR_INFO[] stOcrInfo;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct MVLGS_VOLUME_INFO
        {
            public float fLength;
            public float fWidth;
            public float fHeight;
            public float fVolume;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct MVLGS_PACKAGE_INFOEx
        {
            public bool bCodeEnable;
            public uint nCodeListNum;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = MaxCodeLists)] public MVLGS_CODE_LIST[] stCodeList;
            public bool bPRMEnable;
            public bool bVolumeEnable;
            public MVLGS_VOLUME_INFO stVolumeInfo;
            public bool bWeightEnable;
            public float fWeight;
        }

        // A class, so that the callback can tell a missing info from a given one.
        [StructLayout(LayoutKind.Sequential)]
        public class MVLGS_EXCEPTION_INFO
        {
            public uint nExceptionID;
            public MVLGS_CAM_TYPE enCamType;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = MaxText)] public string strCamSerialNum;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = MaxText)] public string strExceptionDes;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct MVLGS_TRIGGER_INFO
        {
            public uint nTriggerIndex;
            public uint nTriggerFlag;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct MVLGS_XML_CFG_CAM_INFO
        {
            public MVLGS_CAM_TYPE enXmlCamType;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = MaxText)] public string strSerialNumber;
            public bool bDeviceOnline;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct MVLGS_XML_CFG_CAM_INFO_LIST
        {
            public uint nXmlCfgCamNum;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = MaxCameras)] public IntPtr[] pstXmlCamInfo;
        }

        private bool bHandle;
        private bool bStarted;
        private List<MVLGS_XML_CFG_CAM_INFO> loadedCameras;
        private readonly List<IntPtr> camInfoMemory = new List<IntPtr>();
        private Queue<XElement> triggerEntries;
        private string sceneFolder;
        private uint nTriggerIndex;

        private cbOutputdelegate packageCB;
        private cbExceptiondelegate exceptionCB;
        private cbNoReaddelegate noReadCB;
        private cbTriggerOutputdelegate triggerCB;
        private IntPtr packageUser, exceptionUser, noReadUser, triggerUser;

        public static int MV_LGS_GetVersion_NET()
        {
            return Version;
        }

        public int MV_LGS_CreateHandle_NET()
        {
            bHandle = true;
            return MV_LGS_OK;
        }

        public int MV_LGS_DestroyHandle_NET()
        {
            if (!bHandle) return MV_LGS_E_HANDLE;
            camInfoMemory.ForEach(Marshal.FreeHGlobal);
            camInfoMemory.Clear();
            bHandle = bStarted = false;
            loadedCameras = null;
            packageCB = null; exceptionCB = null; noReadCB = null; triggerCB = null;
            return MV_LGS_OK;
        }

        public int MV_LGS_GetXmlCfgCamInfo_NET(ref MVLGS_XML_CFG_CAM_INFO_LIST stCamInfoList, string strXmlPath)
        {
            if (!bHandle) return MV_LGS_E_HANDLE;
            List<MVLGS_XML_CFG_CAM_INFO> cameras;
            HashSet<string> present;
            try
            {
                cameras = ReadCameras(strXmlPath);
                present = PresentCameras(ReadScene());
            }
            catch (Exception)
            {
                return MV_LGS_E_CONFIG;
            }
            stCamInfoList.nXmlCfgCamNum = (uint)cameras.Count;
            stCamInfoList.pstXmlCamInfo = new IntPtr[MaxCameras];
            for (int i = 0; i < cameras.Count; i++)
            {
                MVLGS_XML_CFG_CAM_INFO stCam = cameras[i];
                stCam.bDeviceOnline = present.Contains(stCam.strSerialNumber);
                stCamInfoList.pstXmlCamInfo[i] = Marshal.AllocHGlobal(Marshal.SizeOf<MVLGS_XML_CFG_CAM_INFO>());
                Marshal.StructureToPtr(stCam, stCamInfoList.pstXmlCamInfo[i], false);
                camInfoMemory.Add(stCamInfoList.pstXmlCamInfo[i]);
            }
            return MV_LGS_OK;
        }

        public int MV_LGS_LoadDevCfg_NET(string strXmlPath)
        {
            if (!bHandle) return MV_LGS_E_HANDLE;
            try
            {
                loadedCameras = ReadCameras(strXmlPath);
            }
            catch (Exception)
            {
                return MV_LGS_E_CONFIG;
            }
            return MV_LGS_OK;
        }

        public int MV_LGS_RegisterPackageCB_NET(cbOutputdelegate cbOutput, IntPtr pUser)
        {
            if (!bHandle) return MV_LGS_E_HANDLE;
            packageCB = cbOutput;
            packageUser = pUser;
            return MV_LGS_OK;
        }

        public int MV_LGS_RegisterExceptionCB_NET(cbExceptiondelegate cbException, IntPtr pUser)
        {
            if (!bHandle) return MV_LGS_E_HANDLE;
            exceptionCB = cbException;
            exceptionUser = pUser;
            return MV_LGS_OK;
        }

        public int MV_LGS_RegisterNoReadImageCB_NET(cbNoReaddelegate cbNoRead, IntPtr pUser)
        {
            if (!bHandle) return MV_LGS_E_HANDLE;
            noReadCB = cbNoRead;
            noReadUser = pUser;
            return MV_LGS_OK;
        }

        public int MV_LGS_RegisterTriggerInfoCB_NET(cbTriggerOutputdelegate cbTriggerOutput, IntPtr pUser)
        {
            if (!bHandle) return MV_LGS_E_HANDLE;
            triggerCB = cbTriggerOutput;
            triggerUser = pUser;
            return MV_LGS_OK;
        }

        public int MV_LGS_Start_NET()
        {
            if (!bHandle) return MV_LGS_E_HANDLE;
            if (loadedCameras == null) return MV_LGS_E_CALLORDER;
            XElement scene;
            try
            {
                scene = ReadScene();
            }
            catch (Exception)
            {
                return MV_LGS_E_CONFIG;
            }
            sceneFolder = Path.GetDirectoryName(Path.GetFullPath(SceneFile));
            triggerEntries = new Queue<XElement>(scene.Elements("Trigger"));
            nTriggerIndex = 0;
            bStarted = true;

            HashSet<string> present = PresentCameras(scene);
            foreach (MVLGS_XML_CFG_CAM_INFO stCam in loadedCameras.Where(c => !present.Contains(c.strSerialNumber)))
            {
                MVLGS_EXCEPTION_INFO stException = new MVLGS_EXCEPTION_INFO
                {
                    nExceptionID = MV_LGS_EXCEPTION_OFFLINE,
                    enCamType = stCam.enXmlCamType,
                    strCamSerialNum = stCam.strSerialNumber,
                    strExceptionDes = "Camera is offline",
                };
                exceptionCB?.Invoke(ref stException, exceptionUser);
            }
            return MV_LGS_OK;
        }

        public int MV_LGS_Stop_NET()
        {
            if (!bHandle) return MV_LGS_E_HANDLE;
            if (!bStarted) return MV_LGS_E_CALLORDER;
            bStarted = false;
            return MV_LGS_OK;
        }

        // 1 opens a trigger window, 0 closes it and delivers what the scene's next entry holds.
        public int MV_LGS_SetTrigger_NET(uint nTriggerFlag)
        {
            if (!bHandle) return MV_LGS_E_HANDLE;
            if (!bStarted) return MV_LGS_E_CALLORDER;
            if (1 == nTriggerFlag) nTriggerIndex++;
            MVLGS_TRIGGER_INFO stTrigger = new MVLGS_TRIGGER_INFO { nTriggerIndex = nTriggerIndex, nTriggerFlag = nTriggerFlag };
            triggerCB?.Invoke(ref stTrigger, triggerUser);
            if (1 == nTriggerFlag || 0 == triggerEntries.Count) return MV_LGS_OK;

            XElement entry = triggerEntries.Dequeue();
            XElement package = entry.Element("Package");
            XElement noRead = entry.Element("NoRead");
            List<IntPtr> memory = new List<IntPtr>();
            IntPtr pInfo = IntPtr.Zero;
            try
            {
                if (package != null)
                {
                    pInfo = ToUnmanaged(ReadPackage(package, memory), memory);
                }
                else if (noRead != null)
                {
                    pInfo = ToUnmanaged(new MVLGS_IMAGE_OUTPUT_INFO
                    {
                        stImage = new MVLGS_IMAGE_INFO { nWidth = (uint)noRead.Attribute("Width"), nHeight = (uint)noRead.Attribute("Height"), nTriggerIndex = nTriggerIndex },
                        strSerialNumber = (string)noRead.Attribute("SerialNumber"),
                    }, memory);
                }
            }
            catch (Exception)
            {
                memory.ForEach(Marshal.FreeHGlobal);
                return MV_LGS_E_CONFIG;
            }
            try
            {
                if (package != null) packageCB?.Invoke(pInfo, packageUser);
                else if (noRead != null) noReadCB?.Invoke(pInfo, noReadUser);
            }
            finally
            {
                memory.ForEach(Marshal.FreeHGlobal);
            }
            return MV_LGS_OK;
        }

        private MVLGS_PACKAGE_INFOEx ReadPackage(XElement package, List<IntPtr> memory)
        {
            MVLGS_PACKAGE_INFOEx stPackage = new MVLGS_PACKAGE_INFOEx { stCodeList = new MVLGS_CODE_LIST[MaxCodeLists] };
            foreach (XElement list in package.Elements("CodeList").Take(MaxCodeLists))
            {
                MVLGS_CODE_LIST stList = new MVLGS_CODE_LIST
                {
                    stImage = new MVLGS_IMAGE_INFO { nTriggerIndex = nTriggerIndex },
                    stCodeInfo = new MVLGS_CODE_INFO[MaxCodes],
                    stWaybillInfo = new MVLGS_WAYBILL_INFO[MaxWaybills],
                    stOcrInfo = new MVLGS_OCR_INFO[MaxOcrRows],
                };
                foreach (XElement code in list.Elements("Code").Take(MaxCodes))
                {
                    byte[] text = Encoding.UTF8.GetBytes((string)code.Attribute("Text"));
                    byte[] buffer = new byte[MaxCodeLength];
                    Array.Copy(text, buffer, Math.Min(text.Length, MaxCodeLength));
                    int? quality = (int?)code.Attribute("Quality");
                    stList.stCodeInfo[stList.nCodeNum++] = new MVLGS_CODE_INFO
                    {
                        strCode = buffer,
                        enBarType = Enum.Parse<MVLGS_CODE_TYPE>((string)code.Attribute("Type")),
                        nAngle = (int?)code.Attribute("Angle") ?? 0,
                        bCodeQualityEnable = quality.HasValue,
                        stCodeQuality = new MVLGS_CODE_QUALITY { nOverQuality = quality ?? 0 },
                    };
                }
                foreach (XElement waybill in list.Elements("Waybill").Take(MaxWaybills))
                {
                    byte[] image = File.ReadAllBytes(Path.Combine(sceneFolder, (string)waybill.Attribute("File")));
                    IntPtr pImage = Marshal.AllocHGlobal(image.Length);
                    memory.Add(pImage);
                    Marshal.Copy(image, 0, pImage, image.Length);
                    stList.stWaybillInfo[stList.nWaybillNum++] = new MVLGS_WAYBILL_INFO { pImageWaybill = pImage, nImageLen = (uint)image.Length };
                }
                foreach (XElement ocr in list.Elements("Ocr").Take(MaxOcrRows))
                {
                    stList.stOcrInfo[stList.nOcrRowNum++] = new MVLGS_OCR_INFO { strOcr = (string)ocr.Attribute("Text") };
                }
                stPackage.stCodeList[stPackage.nCodeListNum++] = stList;
            }
            stPackage.bCodeEnable = stPackage.nCodeListNum > 0;
            stPackage.bPRMEnable = (bool?)package.Attribute("PRM") ?? false;
            if (package.Attribute("Length") != null)
            {
                stPackage.bVolumeEnable = true;
                stPackage.stVolumeInfo.fLength = (float)package.Attribute("Length");
                stPackage.stVolumeInfo.fWidth = (float)package.Attribute("Width");
                stPackage.stVolumeInfo.fHeight = (float)package.Attribute("Height");
                stPackage.stVolumeInfo.fVolume = stPackage.stVolumeInfo.fLength * stPackage.stVolumeInfo.fWidth * stPackage.stVolumeInfo.fHeight;
            }
            if (package.Attribute("Weight") != null)
            {
                stPackage.bWeightEnable = true;
                stPackage.fWeight = (float)package.Attribute("Weight");
            }
            return stPackage;
        }

        private static IntPtr ToUnmanaged<T>(T structure, List<IntPtr> memory)
        {
            IntPtr pStructure = Marshal.AllocHGlobal(Marshal.SizeOf<T>());
            memory.Add(pStructure);
            Marshal.StructureToPtr(structure, pStructure, false);
            return pStructure;
        }

        // The configuration: <Camera Type="..." SerialNumber="..."/> elements under the root.
        private static List<MVLGS_XML_CFG_CAM_INFO> ReadCameras(string strXmlPath)
        {
            return XDocument.Load(strXmlPath).Root.Elements("Camera").Take(MaxCameras).Select(c => new MVLGS_XML_CFG_CAM_INFO
            {
                enXmlCamType = Enum.Parse<MVLGS_CAM_TYPE>((string)c.Attribute("Type")),
                strSerialNumber = (string)c.Attribute("SerialNumber") ?? throw new FormatException("Camera without SerialNumber"),
            }).ToList();
        }

        // The scene: <Camera SerialNumber="..."/> for each present camera, then <Trigger> entries in
        // order. A missing scene file is an empty scene: no camera present, no trigger entry.
        private static XElement ReadScene()
        {
            return File.Exists(SceneFile) ? XDocument.Load(SceneFile).Root : new XElement("MvLogisticsScene");
        }

        private static HashSet<string> PresentCameras(XElement scene)
        {
            return new HashSet<string>(scene.Elements("Camera").Select(c => (string)c.Attribute("SerialNumber")));
        }
    }
}
