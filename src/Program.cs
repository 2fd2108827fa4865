/*
 * Runs a console demo of the MvLogistics SDK. It decodes and prints the SDK version, creates one
 * SDK handle, lists the cameras named in an XML configuration file, loads that configuration,
 * registers four callbacks and starts the system. The callback methods marshal the native records
 * they receive into structs and print them; the package callback also writes waybill images to
 * .jpg files. Main can pulse the soft trigger five times, then stops the system and destroys the
 * handle. Each step runs only when the one before returned MV_LGS_OK, and the last status decides
 * whether a cleanup destroy is still needed.
 */
using System;
using System.Text;
using System.IO;
using MvLogisticsSDKNet;               //SDK引用                  
using System.Drawing;
using System.Runtime.InteropServices;

namespace BasicDemo
{
    /// <summary>
    /// Everything is static because the callbacks are static methods that share the SDK instance
    /// and the last marshalled records with Main.
    /// </summary>
    class Program
    {
        /// <summary>
        /// The delegates are kept in static fields so they stay reachable for as long as native
        /// code holds their function pointers. A delegate held only in a local variable could be
        /// garbage collected while the SDK may still call it.
        /// </summary>
        private static MvLogistics.cbOutputdelegate PackageCallBack;
        private static MvLogistics.cbExceptiondelegate ExceptionCallBack;
        private static MvLogistics.cbNoReaddelegate NoReadImageCallBack;
        private static MvLogistics.cbTriggerOutputdelegate TriggerInfoCallBack;

        /// <summary>
        /// Each no-read callback overwrites this with a new copy marshalled from the native
        /// pointer, so it only ever holds the most recent record.
        /// </summary>
        static private MvLogistics.MVLGS_IMAGE_OUTPUT_INFO stNoReadInfo = new MvLogistics.MVLGS_IMAGE_OUTPUT_INFO(); // noread info
        /// <summary>
        /// Overwritten with a fresh copy on every package callback; the loops below read from this
        /// copy, not from native memory.
        /// </summary>
        static private MvLogistics.MVLGS_PACKAGE_INFOEx stPackageInfo = new MvLogistics.MVLGS_PACKAGE_INFOEx();        // package info

        /// <summary>
        /// The single SDK instance: Main creates the handle on it, registers the callbacks and
        /// starts, stops and destroys through it.
        /// </summary>
        static private MvLogistics cMvLogistics = new MvLogistics();

        //Package CallBack Handle
        public static void PackageCallBackFunc(IntPtr pstPkgInfo, IntPtr pUser)
        {
            // A zero pointer is ignored, so nothing is printed and the stored package record keeps
            // its previous value.
            if (IntPtr.Zero != pstPkgInfo)
            {
                // ch:包裹信息转换 | en:Package information conversion
                stPackageInfo = (MvLogistics.MVLGS_PACKAGE_INFOEx)Marshal.PtrToStructure(pstPkgInfo, typeof(MvLogistics.MVLGS_PACKAGE_INFOEx));

                Console.WriteLine("/**********************************************************/");
                // Codebar Information
                if (stPackageInfo.bCodeEnable)
                {
                    Console.WriteLine("The number of package codelist is [" + stPackageInfo.nCodeListNum + "]");
                    // Code lists are printed only when bCodeEnable is set. Each entry carries its
                    // own barcodes, waybills and OCR rows, so the three sections below repeat once
                    // per code list.
                    for (int i = 0; i < stPackageInfo.nCodeListNum; i++)
                    {
                        if (stPackageInfo.stCodeList[i].nCodeNum == 0)
                        {
                            Console.WriteLine("The number of barcode is 0");
                        }
                        else
                        {
                            Console.WriteLine("The number of barcode is [" + stPackageInfo.stCodeList[i].nCodeNum + "]");
                            Console.WriteLine("The package trigger index is [" + stPackageInfo.stCodeList[i].stImage.nTriggerIndex + "]");
                            for (int j = 0; j < stPackageInfo.stCodeList[i].nCodeNum; j++)
                            {
                                // The code arrives as a fixed-size byte buffer padded with zeros.
                                // The scan stops at the first zero byte, or at the buffer end if
                                // there is none. For example, bytes "AB12" followed by zeros give
                                // nUTF8Len 4, so only "AB12" is decoded and no trailing NUL
                                // characters reach the string.
                                int nUTF8Len = 0;
                                for (nUTF8Len = 0; nUTF8Len < stPackageInfo.stCodeList[i].stCodeInfo[j].strCode.Length; ++nUTF8Len)
                                {
                                    if (stPackageInfo.stCodeList[i].stCodeInfo[j].strCode[nUTF8Len] == 0)
                                    {
                                        break;
                                    }
                                }

                                string strCode = Encoding.GetEncoding("UTF-8").GetString(stPackageInfo.stCodeList[i].stCodeInfo[j].strCode, 0, nUTF8Len);
                                Console.WriteLine("Code [" + j + "] : [" + strCode + "]");
                                Console.WriteLine("The code type is [" + stPackageInfo.stCodeList[i].stCodeInfo[j].enBarType + "]");
                                Console.WriteLine("The code angle is [" + stPackageInfo.stCodeList[i].stCodeInfo[j].nAngle + "]");
                                // The quality level is read only when its enable flag is set;
                                // otherwise only the disabled state is printed.
                                if (!stPackageInfo.stCodeList[i].stCodeInfo[j].bCodeQualityEnable)
                                {
                                    Console.WriteLine("The code quality enable is [false]");
                                }
                                else
                                {
                                    Console.WriteLine("The code quality level is [" + stPackageInfo.stCodeList[i].stCodeInfo[j].stCodeQuality.nOverQuality + "]");
                                }
                            }
                        }

                        //Waybill Information
                        if (stPackageInfo.stCodeList[i].nWaybillNum == 0)
                        {
                            Console.WriteLine("The number of waybill is 0");
                        }
                        else
                        {
                            Console.WriteLine("The number of waybill is [" + stPackageInfo.stCodeList[i].nWaybillNum + "]");
                            string WaybillFullName = "";
                            // The buffer is reallocated for every waybill so that it matches that
                            // image's nImageLen exactly.
                            Byte[] Imagebuffer = null;
                            for (int k = 0; k < stPackageInfo.stCodeList[i].nWaybillNum; k++)
                            {
                                // The name holds the date and time read once and zero padded, so
                                // 9:05:07 gives "090507". The trigger index and the indexes i and k
                                // are appended so that waybills of packages or code lists saved in
                                // the same second get distinct names. The "Waybill" folder must
                                // already exist, or the FileStream constructor throws.
                                WaybillFullName = string.Format("Waybill/{0:yyyyMMddHHmmss}_{1}_{2}_{3}.jpg", DateTime.Now,
                                                                stPackageInfo.stCodeList[i].stImage.nTriggerIndex, i, k);
                                // FileMode.Create overwrites any existing file with the same name
                                // instead of failing.
                                FileStream pFile = new FileStream(WaybillFullName, FileMode.Create, FileAccess.Write);
                                Imagebuffer = new byte[stPackageInfo.stCodeList[i].stWaybillInfo[k].nImageLen];
                                // The image bytes live in native memory at pImageWaybill. Exactly
                                // nImageLen bytes are copied into the managed buffer and then
                                // written out, with the length cast to int for both calls.
                                Marshal.Copy(stPackageInfo.stCodeList[i].stWaybillInfo[k].pImageWaybill, Imagebuffer, 0, (int)(stPackageInfo.stCodeList[i].stWaybillInfo[k].nImageLen));
                                pFile.Write(Imagebuffer, 0, (int)(stPackageInfo.stCodeList[i].stWaybillInfo[k].nImageLen));
                                pFile.Close();
                            }
                        }

                        //Ocr Information
                        if (stPackageInfo.stCodeList[i].nOcrRowNum == 0)
                        {
                            Console.WriteLine("The number of ocr is 0");
                        }
                        else
                        {
                            Console.WriteLine("The number of ocr is [" + stPackageInfo.stCodeList[i].nOcrRowNum + "]");
                            for (int m = 0; m < stPackageInfo.stCodeList[i].nOcrRowNum; m++)
                            {
                                // OCR text is already a string field, so unlike the barcodes it
                                // needs no byte scan or decoding.
                                Console.WriteLine("OCR [" + m + "] : [" + stPackageInfo.stCodeList[i].stOcrInfo[m].strOcr + "]");
                            }
                        }
                    }
                }

                // Packagesize Information
                if (stPackageInfo.bPRMEnable)
                {
                    // Only the availability of the package size information is reported; none of
                    // its values are printed.
                    Console.WriteLine("Can get PRMInfo!");
                }
                // Volume Information
                if (stPackageInfo.bVolumeEnable)
                {
                    Console.WriteLine("Get VolumeInfo: VolumeInfo Length[" + stPackageInfo.stVolumeInfo.fLength
                                                                           + "] Width[" + stPackageInfo.stVolumeInfo.fWidth
                                                                           + "] Height[" + stPackageInfo.stVolumeInfo.fHeight
                                                                           + "] Volume[" + stPackageInfo.stVolumeInfo.fVolume + "]");
                }
                // Weight Information
                if (stPackageInfo.bWeightEnable)
                {
                    Console.WriteLine("Get WeightInfo: Weight[" + stPackageInfo.fWeight + "]");
                }
                Console.WriteLine("/**********************************************************/");
            }
        }

        //Exception CallBack Handle
        public static void ExceptionCallBackFunc(ref MvLogistics.MVLGS_EXCEPTION_INFO pstEcptInfo, IntPtr pUser)
        {
            // The exception record is passed by reference as an already marshalled struct, so its
            // fields are read directly with no PtrToStructure step.
            if(pstEcptInfo != null)
            {
                Console.WriteLine("Exception ID [" + pstEcptInfo.nExceptionID + "]");
                Console.WriteLine("Exception Device Type [" + pstEcptInfo.enCamType + "]");
                Console.WriteLine("Exception Device SerialNum [" + pstEcptInfo.strCamSerialNum + "]");
                Console.WriteLine("Exception Description [" + pstEcptInfo.strExceptionDes + "]");
            }
            else
            {
                Console.WriteLine("Exception Info is Null!");
            }

        }

        //NoRead CallBack Handle
        public static void NoReadImageCallBackFunc(IntPtr NoReadInfo, IntPtr pUser)
        {
            // A zero pointer is skipped. Otherwise the record is copied into the static field
            // before its fields are read.
            if (IntPtr.Zero != NoReadInfo)
            {
                // ch:NoRead信息转换 | en:NoRead information conversion
                stNoReadInfo = (MvLogistics.MVLGS_IMAGE_OUTPUT_INFO)Marshal.PtrToStructure(NoReadInfo, typeof(MvLogistics.MVLGS_IMAGE_OUTPUT_INFO));

                // Only the image size, trigger index and device serial number are printed; the
                // no-read image itself is not saved.
                Console.WriteLine("NoRead Image Width [" + stNoReadInfo.stImage.nWidth + "], Height [" + stNoReadInfo.stImage.nHeight + "]");
                Console.WriteLine("NoRead Image Trigger Index [" + stNoReadInfo.stImage.nTriggerIndex + "]");
                Console.WriteLine("NoRead Image Device SerialNum [" + stNoReadInfo.strSerialNumber + "]");
            }

        }

        // TriggerInfo CallBack Hand
        public static void TriggerInfoCallBackFunc(ref MvLogistics.MVLGS_TRIGGER_INFO pstTriggerInfo, IntPtr pUser)
        {
            // The trigger record also arrives by reference. A flag of 1 is reported as the start
            // of a trigger, and every other value as a stop.
            Console.WriteLine("Trigger Info Index [" + pstTriggerInfo.nTriggerIndex + "]");
            if (1 == pstTriggerInfo.nTriggerFlag)
            {
                Console.WriteLine("Begin Trigger.");
            }
            else
            {
                Console.WriteLine("Stop Trigger.");
            }
        }
        /// <summary>
        /// Nested if/else blocks chain the SDK calls: a failed step prints its code and skips
        /// everything inside it, leaving that code in nRet for the cleanup check at the end.
        /// </summary>
        static void Main(string[] args)
        {
            // nRet always holds the status of the latest SDK call, and the final check depends on
            // it.
            int nRet = 0;

            //Get SDK Version
            int nVersion = MvLogistics.MV_LGS_GetVersion_NET();
            // The version packs four byte-sized fields, highest byte first, so 0x03020100 prints
            // as V3.2.1.0. The long mask widens nVersion to long, so the top byte comes out as 0
            // to 255 even when its highest bit is set.
            int nVersionMajor = (int)((nVersion & 0xFF000000L) >> 24);
            int nVersionMinor = (nVersion & 0x00FF0000) >> 16;
            int nVersionRevision = (nVersion & 0x0000FF00) >> 8;
            int nVersionSPNumber = nVersion & 0x000000FF;
            Console.WriteLine("MV_LGS_GetVersion_NET: V" + nVersionMajor + "." + nVersionMinor + "." + nVersionRevision + "." + nVersionSPNumber);

            //Create Handle
            nRet = cMvLogistics.MV_LGS_CreateHandle_NET();
            if (MvLogistics.MV_LGS_OK != nRet)
            {
                // {0:x8} prints the code as eight hex digits in two's complement, so -1 appears as
                // ffffffff and 255 as 000000ff.
                Console.WriteLine("MV_LGS_CreateHandle_NET failed, error code:{0:x8}", nRet);
            }
            else
            {
                Console.WriteLine("MV_LGS_CreateHandle_NET succeed!");

                //Get Camera Information From XML Configure File
                MvLogistics.MVLGS_XML_CFG_CAM_INFO_LIST stCamInfoArr = new MvLogistics.MVLGS_XML_CFG_CAM_INFO_LIST();
                // The relative file name is resolved against the process's current directory, and
                // the same file is loaded again further down.
                nRet = cMvLogistics.MV_LGS_GetXmlCfgCamInfo_NET(ref stCamInfoArr, "MvLogisticsSDK.xml");
                if (MvLogistics.MV_LGS_OK != nRet)
                {
                    Console.WriteLine("MV_LGS_GetXmlCfgCamInfo_NET failed, error code:{0:x8}", nRet);
                }
                else
                {
                    // A count of zero is only reported; loading the device configuration still
                    // goes ahead.
                    if (0 == stCamInfoArr.nXmlCfgCamNum)
                    {
                        Console.WriteLine("MV_LGS_GetXmlCfgCamInfo_NET succeed! The number of camera is 0");
                    }
                    else
                    {
                        Console.WriteLine("MV_LGS_GetXmlCfgCamInfo_NET succeed! The number of camera is {0}", stCamInfoArr.nXmlCfgCamNum);

                        // print cam information
                        MvLogistics.MVLGS_XML_CFG_CAM_INFO stCamInfo = new MvLogistics.MVLGS_XML_CFG_CAM_INFO();
                        for (int i = 0; i < stCamInfoArr.nXmlCfgCamNum; i++)
                        {
                            // pstXmlCamInfo holds one native pointer per camera, and each one is
                            // marshalled into a separate struct copy before it is printed.
                            stCamInfo = (MvLogistics.MVLGS_XML_CFG_CAM_INFO)Marshal.PtrToStructure(stCamInfoArr.pstXmlCamInfo[i], typeof(MvLogistics.MVLGS_XML_CFG_CAM_INFO));
                            Console.WriteLine("The camera type is [{0}]", stCamInfo.enXmlCamType);
                            Console.WriteLine("The camera serial number is [" + stCamInfo.strSerialNumber + "]");
                            Console.WriteLine("The camera online status is [{0}]", stCamInfo.bDeviceOnline);
                        }
                    }

                    //Load Device Configure
                    nRet = cMvLogistics.MV_LGS_LoadDevCfg_NET("MvLogisticsSDK.xml");
                    // A failure here stops the chain before any callback is registered.
                    if (MvLogistics.MV_LGS_OK != nRet)
                    {
                        Console.WriteLine("MV_LGS_LoadDevCfg_NET failed, error code:{0:x8}", nRet);
                    }
                    else
                    {
                        Console.WriteLine("MV_LGS_LoadDevCfg_NET succeed!");

                        //Register Package CallBack
                        PackageCallBack = new MvLogistics.cbOutputdelegate(PackageCallBackFunc);
                        // The delegate is stored in its static field before being handed to the
                        // SDK, so the native side never holds a pointer to a delegate that is
                        // unreachable from managed code.
                        nRet = cMvLogistics.MV_LGS_RegisterPackageCB_NET(PackageCallBack, IntPtr.Zero);
                        if (MvLogistics.MV_LGS_OK != nRet)
                        {
                            Console.WriteLine("MV_LGS_RegisterPackageCB_NET failed, error code:{0:x8}", nRet);
                        }
                        else
                        {
                            Console.WriteLine("MV_LGS_RegisterPackageCB_NET succeed!");

                            //Register Exception CallBack
                            ExceptionCallBack = new MvLogistics.cbExceptiondelegate(ExceptionCallBackFunc);
                            nRet = cMvLogistics.MV_LGS_RegisterExceptionCB_NET(ExceptionCallBack, IntPtr.Zero);
                            if (MvLogistics.MV_LGS_OK != nRet)
                            {
                                Console.WriteLine("MV_LGS_RegisterExceptionCB_NET failed, error code:{0:x8}", nRet);
                            }
                            else
                            {
                                Console.WriteLine("MV_LGS_RegisterExceptionCB_NET succeed!");

                                //Register NoRead CallBack
                                NoReadImageCallBack = new MvLogistics.cbNoReaddelegate(NoReadImageCallBackFunc);
                                nRet = cMvLogistics.MV_LGS_RegisterNoReadImageCB_NET(NoReadImageCallBack, IntPtr.Zero);
                                if (MvLogistics.MV_LGS_OK != nRet)
                                {
                                    Console.WriteLine("MV_LGS_RegisterNoReadImageCB_NET failed, error code:{0:x8}", nRet);
                                }
                                else
                                {
                                    Console.WriteLine("MV_LGS_RegisterNoReadImageCB_NET succeed!");

                                    //Register TriggerInfo CallBack
                                    TriggerInfoCallBack = new MvLogistics.cbTriggerOutputdelegate(TriggerInfoCallBackFunc);
                                    nRet = cMvLogistics.MV_LGS_RegisterTriggerInfoCB_NET(TriggerInfoCallBack, IntPtr.Zero);
                                    if (MvLogistics.MV_LGS_OK != nRet)
                                    {
                                        Console.WriteLine("MV_LGS_RegisterTriggerInfoCB_NET failed, error code:{0:x8}", nRet);
                                    }
                                    else
                                    {
                                        Console.WriteLine("MV_LGS_RegisterTriggerInfoCB_NET succeed!");

                                        //Start Grabbing And Processing System
                                        nRet = cMvLogistics.MV_LGS_Start_NET();
                                        // Reaching this point means all four callbacks were
                                        // registered successfully.
                                        if (MvLogistics.MV_LGS_OK != nRet)
                                        {
                                            Console.WriteLine("MV_LGS_Start_NET failed, error code:{0:x8}", nRet);
                                        }
                                        else
                                        {
                                            Console.WriteLine("MV_LGS_Start_NET succeed!");
                                            Console.Write("Please press enter key to get package information, or press any key to stop grabbing!");
                                            // Soft Tirgger five times
                                            if (System.Console.Read() == 13)
                                            {
                                                // Each pass opens the soft trigger for one second
                                                // and then closes it for one second, so five passes
                                                // take about ten seconds. A failed call leaves the
                                                // loop early.
                                                for (int i = 0; i < 5; i++)
                                                {
                                                    // Open Trigger
                                                    nRet = cMvLogistics.MV_LGS_SetTrigger_NET(1u);
                                                    if (MvLogistics.MV_LGS_OK != nRet)
                                                    {
                                                        Console.WriteLine("MV_LGS_SetTrigger failed, error code:{0:x8}", nRet);
                                                        break;
                                                    }
                                                   // This pause sets how long each trigger stays open.
                                                   System.Threading.Thread.Sleep(1000);

                                                    // Close Trigger
                                                    nRet = cMvLogistics.MV_LGS_SetTrigger_NET(0u);
                                                    if (MvLogistics.MV_LGS_OK != nRet)
                                                    {
                                                        Console.WriteLine("MV_LGS_SetTrigger failed, error code:{0:x8}", nRet);
                                                        break;
                                                    }
                                                    System.Threading.Thread.Sleep(1000);
                                                }
                                            }

                                            //Stop System
                                            nRet = cMvLogistics.MV_LGS_Stop_NET();
                                            // Stop runs whether the trigger loop completed, broke
                                            // early or was skipped, and it overwrites nRet with
                                            // its own status.
                                            if (MvLogistics.MV_LGS_OK != nRet)
                                            {
                                                Console.WriteLine("MV_LGS_Stop_NET failed, error code:{0:x8}", nRet);
                                            }
                                            else
                                            {
                                                Console.WriteLine("MV_LGS_Stop_NET succeed!");

                                                //Destory Handle
                                                nRet = cMvLogistics.MV_LGS_DestroyHandle_NET();
                                                // The handle is destroyed here only after a
                                                // successful stop; if the stop fails, the check
                                                // below handles it.
                                                if (MvLogistics.MV_LGS_OK != nRet)
                                                {
                                                    Console.WriteLine("MV_LGS_DestroyHandle_NET failed, error code:{0:x8}", nRet);
                                                }
                                                else
                                                {
                                                    Console.WriteLine("MV_LGS_DestroyHandle_NET succeed!");
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }

            // When a step up to Start, or Stop itself, fails, nRet still holds that failing code
            // and the handle is destroyed here. After a fully successful run nRet holds the OK
            // from the earlier destroy, so this block is skipped.
            if (MvLogistics.MV_LGS_OK != nRet)
            {
                nRet = cMvLogistics.MV_LGS_DestroyHandle_NET();
                if (MvLogistics.MV_LGS_OK != nRet)
                {
                    Console.WriteLine("MV_LGS_DestroyHandle_NET failed, error code:{0:x8}", nRet);
                }
            }

            Console.WriteLine("Press enter to exit!");
            // Waits for one key so the output stays visible before the process exits.
            Console.ReadKey();
        }
    }
}
