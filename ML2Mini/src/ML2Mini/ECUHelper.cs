/*
 * Gives each unit helper a shared frame: a subclass fixes its type through the constructor, lists
 * the functions it offers and supplies its protocol text, which LoadProtocol passes to the
 * adapter. A subclass offers read or write by overriding GenerateReadSequence or
 * GenerateWriteSequence. Each fills the caller's list of exchange storages and returns true; the
 * base versions build nothing and return false. OnECUConnected is a hook for checks after
 * connecting, and FireOnError passes errors to OnError subscribers.
 */
using System;
using System.Collections.Generic;
using CarExchangeStorageLib;

namespace ML2Mini
{
    /// <summary>
    /// Base of the unit helpers: what a unit offers, its protocol, and the exchange storages that
    /// read it out or write it.
    /// </summary>
    public abstract class ECUHelper
    {
        public enum ECUType
        {
            GROUP_M_opE_17_9_7_op1,
            ME17_9_7_VAZ,
            ME17_9_7_UAZ_M_E3,
            ME17_9_7_UAZ_ME_E3,
            ME17_9_7_UAZ_M_ME_E4,
            ME17_9_71,
            M7_9_7,
            EMS3132,
            M7_9_8,
            GROUP_M74_op5_opCAN,
            M74_orCAN,
            M74_5,
            M74_5_CAN,
            M74_5_Repair,
            GROUP_M75,
            M75,
            M75_Repair,
            GROUP_Mikas12,
            Mikas12,
            Mikas12_Repair,
            GROUP_M86,
            M86_NoProtect,
            M86_Protect,
            M86_Protect_Repair,
            GROUP_Delphi,
            Delphi_MR140,
            Delphi_HV240,
            Delphi_MR140_Repair,
            Delphi_HV240_Repair
        }

        public enum ECUFunctions
        {
            Read,
            Write
        }

        /// <summary>
        /// Set only by the constructor; it is protected, so subclasses can read which type they
        /// were built for.
        /// </summary>
        protected ECUType ecuType;

        public event EventHandler<ErrorEventArgs> OnError;

        protected ECUHelper(ECUType type)
        {
            ecuType = type;
        }

        /// <summary>
        /// GetFunctions returns whatever this getter returns, without copying it.
        /// </summary>
        public abstract ECUFunctions[] ecuFunctions { get; }

        public abstract string GetProtocolData();

        public ECUFunctions[] GetFunctions()
        {
            return ecuFunctions;
        }

        /// <summary>
        /// The list is passed by ref, so an override may replace it as well as fill it; this
        /// default leaves it as it was.
        /// </summary>
        public virtual bool GenerateReadSequence(ref List<IExchangeStorage> exchangeStorages, object outputFileName)
        {
            return false;
        }

        public virtual bool GenerateWriteSequence(ref List<IExchangeStorage> exchangeStorages, byte[] data, object inputFileName)
        {
            return false;
        }

        /// <summary>
        /// Hands the unit's protocol to the adapter's protocol manager.
        /// </summary>
        public bool LoadProtocol(CarAPIUtilities.CarAPIUtilities carApi)
        {
            return carApi.protocolManager.LoadProtocol(GetProtocolData());
        }

        /// <summary>
        /// By default there is no check after connecting: the connection is accepted with a null
        /// error.
        /// </summary>
        public virtual bool OnECUConnected(out string error)
        {
            error = null;
            return true;
        }

        public void FireOnError(ErrorEventArgs args)
        {
            // With no subscriber the error is dropped; the null check avoids a
            // NullReferenceException in that case.
            if (OnError != null)
                OnError(this, args);
        }

        /// <summary>
        /// Byte 0 is the lowest: GetByte(0x123456, 2) gives 0x12.
        /// </summary>
        public static byte GetByte(uint value, byte index)
        {
            // Shifting by 8 × index and casting keeps the low 8 bits, so GetByte(0x123456, 1)
            // shifts to 0x1234 and keeps 0x34.
            return (byte)(value >> (8 * index));
        }
    }
}
