/*
 * Binds the native functions exported by TUSBADMH.dll and exposes each one as a static method that
 * turns the returned status code into an exception. Every public wrapper except Close passes the
 * native result to ThrowException. Callers therefore see success as a normal return, and a nonzero
 * code as an ArgumentException or IOException carrying a Japanese message. Close is imported
 * directly as public and reports nothing. Enum parameters are marshalled as their underlying
 * integer values.
 */
using System;
using System.Runtime.InteropServices;
using System.IO;

namespace LORSANIX
{
    public class ADMHDriver
    {
        const String DLL_FILE_NAME = "TUSBADMH.dll";


        #region DLLImport
        /// <summary>
        /// Except Close, the imports are private with a leading underscore; the public wrappers
        /// below add the status check.
        /// </summary>
        [DllImport(DLL_FILE_NAME, EntryPoint = "Tusbadmh_Device_Open")]
        static extern Int16 _Open(Int16 id);
        /// <summary>
        /// Returns nothing, so there is no status to check and no wrapper.
        /// </summary>
        [DllImport(DLL_FILE_NAME, EntryPoint = "Tusbadmh_Device_Close")]
        public static extern void Close(Int16 id);
        [DllImport(DLL_FILE_NAME, EntryPoint = "Tusbadmh_Dio_Read")]
        static extern Int16 _Dio_Read(Int16 id, ref Byte Data);
        [DllImport(DLL_FILE_NAME, EntryPoint = "Tusbadmh_Dio_Write")]
        static extern Int16 _Dio_Write(Int16 id, Byte Data);
        [DllImport(DLL_FILE_NAME, EntryPoint = "Tusbadmh_Length")]
        static extern Int16 _Length(Int16 id, ref Int32 Len1, ref Int32 Len2, ref Int32 Rate1, ref Int32 Rate2);
        /// <summary>
        /// Data is filled by the native side; ADMH passes Leng in as the array capacity and reads
        /// it back as the number of values written.
        /// </summary>
        [DllImport(DLL_FILE_NAME, EntryPoint = "Tusbadmh_Data_Get")]
        static extern Int16 _Data_Get(Int16 id, Channel ch, [Out] Int32[] Data, ref Int32 Leng);
        [DllImport(DLL_FILE_NAME, EntryPoint = "Tusbadmh_Adc_Start")]
        static extern Int16 _Adc_Start(Int16 id, Int32 CycLen, Int32 PreLen, Triggermode TrgSel, OperationMode Mode, FetchedChannel Ch1Only);
        [DllImport(DLL_FILE_NAME, EntryPoint = "Tusbadmh_Adc_Stop")]
        static extern Int16 _Adc_Stop(Int16 id);
        [DllImport(DLL_FILE_NAME, EntryPoint = "Tusbadmh_Status_Get")]
        static extern Int16 _Status_Get(Int16 id, ref byte Status, ref byte OvfSt);
        [DllImport(DLL_FILE_NAME, EntryPoint = "Tusbadmh_Clock_Select")]
        static extern Int16 _Clock_Select(Int16 id, ClockSource clkSel, Int16 Dev, Int16 ave);
        [DllImport(DLL_FILE_NAME, EntryPoint = "Tusbadmh_ThLevel_Set")]
        static extern Int16 _ThLevel_Set(Int16 id, Int32 ThLevel, Int32 NLevel);
        [DllImport(DLL_FILE_NAME, EntryPoint = "Tusbadmh_InputType")]
        static extern Int16 _InputType(Int16 id, InputType Type1, InputType Type2);
        [DllImport(DLL_FILE_NAME, EntryPoint = "Tusbadmh_CheckInputType")]
        static extern Int16 _CheckInputType(Int16 id, ref InputType Type1, ref InputType Type2);
        [DllImport(DLL_FILE_NAME, EntryPoint = "Tusbadmh_Trigger")]
        static extern Int16 _Trigger(Int16 id);
        [DllImport(DLL_FILE_NAME, EntryPoint = "Tusbadmh_TransLimit")]
        static extern Int16 _TransLimit(Int16 id, Int32 limit);
        #endregion

        #region エラーコード処理
        /// <summary>
        /// Zero means success and returns. Codes 1 and 8, and any unknown code including 99, become
        /// ArgumentException; codes 2 to 7 and 9 to 15 become IOException. ADMH.Stop relies on this
        /// split, catching only these two types.
        /// </summary>
        static void ThrowException(Int16 errCode)
        {
            switch (errCode)
            {
                case 0:
                    return;
                case 1:
                    throw new ArgumentException("ID番号が異なります．");
                case 2:
                    throw new IOException("ドライバが正常にインストールされていません．");
                case 3:
                    throw new IOException("すでにオープンされたデバイスを開こうとしました．");
                case 4:
                    throw new IOException("接続台数が多すぎます．");
                case 5:
                    throw new IOException("デバイスをオープンできませんでした．");
                case 6:
                    throw new IOException("指定したデバイスが見つかりません．");
                case 7:
                    throw new IOException("オープンされていないデバイスを指定しました．");
                case 8:
                    throw new ArgumentException("指定したパラメータが不正です．");
                case 9:
                    throw new IOException("USBバスの通信エラーが発生しました．");
                case 10:
                    throw new IOException("メモリが確保できませんでした．");
                case 11:
                    throw new IOException("連続取り込み動作中です．");
                case 12:
                    throw new IOException("連続取り込みデータはありません．");
                case 13:
                    throw new IOException("連続取り込みは開始されていません．");
                case 14:
                    throw new IOException("メモリがオーバフローしました．");
                case 15:
                    throw new IOException("データ列順エラーが発生しました．");
                case 99:
                default:
                    throw new ArgumentException("不明なエラーが発生しました．");
            }
        }
        #endregion

        #region メソッドのラップ
        public static void Open(Int16 id)
        {
            // The native result is only a status code, so each wrapper returns nothing on success.
            ThrowException(_Open(id));
        }
        public static void Dio_Read(Int16 id, ref Byte Data)
        {
            ThrowException(_Dio_Read(id, ref Data));
        }
        public static void Dio_Write(Int16 id, Byte Data)
        {
            ThrowException(_Dio_Write(id, Data));
        }
        public static void Length(Int16 id, ref Int32 Len1, ref Int32 Len2, ref Int32 Rate1, ref Int32 Rate2)
        {
            ThrowException(_Length(id, ref Len1, ref Len2, ref Rate1, ref Rate2));
        }
        /// <summary>
        /// Leng is by reference so the count written by the driver reaches the caller after a
        /// successful read.
        /// </summary>
        public static void Data_Get(Int16 id, Channel ch, Int32[] Data, ref Int32 Leng)
        {
            ThrowException(_Data_Get(id, ch, Data, ref Leng));
        }
        public static void Adc_Start(Int16 id, Int32 CycLen, Int32 PreLen, Triggermode TrgSel, OperationMode Mode, FetchedChannel Ch1Only)
        {
            ThrowException(_Adc_Start(id, CycLen, PreLen, TrgSel, Mode, Ch1Only));
        }
        public static void Adc_Stop(Int16 id)
        {
            ThrowException(_Adc_Stop(id));
        }
        public static void Status_Get(Int16 id, ref Byte Status, ref Byte OvfSt)
        {
            ThrowException(_Status_Get(id, ref Status, ref OvfSt));
        }
        /// <summary>
        /// ADMH passes the clock division ratio and averaging count from ADMHSettings as div and
        /// ave.
        /// </summary>
        public static void Clock_Select(Int16 id, ClockSource clkSel, Int16 div, Int16 ave)
        {
            ThrowException(_Clock_Select(id, clkSel, div, ave));
        }
        public static void ThLevel_Set(Int16 id, Int32 ThLevel, Int32 NLevel)
        {
            ThrowException(_ThLevel_Set(id, ThLevel, NLevel));
        }
        public static void InputType(Int16 id, InputType Type1, InputType Type2)
        {
            ThrowException(_InputType(id, Type1, Type2));
        }
        public static void CheckInputType(Int16 id, ref InputType Type1, ref InputType Type2)
        {
            ThrowException(_CheckInputType(id, ref Type1, ref Type2));
        }
        public static void Trigger(Int16 id)
        {
            ThrowException(_Trigger(id));
        }
        /// <summary>
        /// When the loaded library lacks this export, the call fails with
        /// EntryPointNotFoundException before any status comes back; ADMH uses that to set
        /// _newDriver.
        /// </summary>
        public static void TransLimit(Int16 id, Int32 limit)
        {
            ThrowException(_TransLimit(id, limit));
        }
        #endregion
    }
}
