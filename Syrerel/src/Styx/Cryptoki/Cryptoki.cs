/*
 * Wraps Pkcs11Interop's high-level API in small Styx.Cryptoki types. Pkcs11 loads a module and
 * lists its slots, Slot opens sessions, and Session logs in, searches, reads and creates objects.
 * ObjectAttribute and ObjectHandle carry values between these calls. Each wrapper holds one
 * Pkcs11Interop object and forwards to it, converting the local CKA, CKO and CKU enums by their
 * numeric value. Attributes are built through one static set of factories, so they can be made
 * before any module is loaded.
 */
using System;
using System.Collections.Generic;
using Net.Pkcs11Interop.Common;
using Net.Pkcs11Interop.HighLevelAPI;

namespace Styx.Cryptoki.Common
{
    /// <summary>
    /// These values must stay equal to the PKCS#11 constants, because Session and ObjectAttribute
    /// cast them straight to Pkcs11Interop's types by number.
    /// </summary>
    public enum CKA : ulong
    {
        CKA_CLASS = 0x00000000,
        CKA_TOKEN = 0x00000001,
        CKA_PRIVATE = 0x00000002,
        CKA_LABEL = 0x00000003,
        CKA_VALUE = 0x00000011,
        CKA_MODIFIABLE = 0x00000170,
    }

    public enum CKO : ulong
    {
        CKO_DATA = 0x00000000,
    }

    public enum CKU : ulong
    {
        CKU_SO = 0,
        CKU_USER = 1,
    }
}

namespace Styx.Cryptoki
{
    /// <summary>
    /// A PKCS#11 module, loaded through Pkcs11Interop. Errors are Pkcs11Interop's, in its message
    /// form ("Method C_Login returned CKR_PIN_INCORRECT").
    /// </summary>
    public class Pkcs11
    {
        /// <summary>
        /// It is shared by every module and by the ObjectAttribute constructors, which have no
        /// module to ask.
        /// </summary>
        internal static readonly Pkcs11InteropFactories Factories = new Pkcs11InteropFactories();
        private readonly IPkcs11Library m_library;
        private readonly LowLevelPkcs11 m_lowLevel;

        public Pkcs11(string libraryPath, bool useOsLocking, bool useGetFunctionList)
        {
            // useOsLocking selects a multi-threaded initialization that lets the module use
            // operating-system locking; useGetFunctionList selects whether entry points are found
            // through C_GetFunctionList.
            m_library = Factories.Pkcs11LibraryFactory.LoadPkcs11Library(Factories, libraryPath,
                useOsLocking ? AppType.MultiThreaded : AppType.SingleThreaded,
                useGetFunctionList ? InitType.WithFunctionList : InitType.WithoutFunctionList);
            // The loader returns the handle the library already has, so it identifies the module.
            m_lowLevel = new LowLevelPkcs11(UnmanagedLibrary.Load(libraryPath));
        }

        public LowLevelPkcs11 LowLevelPkcs11
        {
            get { return m_lowLevel; }
        }

        public List<Slot> GetSlotList(bool tokenPresent)
        {
            List<Slot> slots = new List<Slot>();
            // Each call wraps fresh Slot objects, so two lists never share instances, and slots
            // are compared by SlotId, as SlotDataNode.IsSlotOf does.
            foreach (ISlot slot in m_library.GetSlotList(tokenPresent ? SlotsType.WithTokenPresent : SlotsType.WithOrWithoutTokenPresent))
                slots.Add(new Slot(slot));
            return slots;
        }

        /// <summary>
        /// The slot with this id, whether it holds a token or not; null when the module has none.
        /// </summary>
        public Slot GetSlot(uint slotId)
        {
            // Lists every slot anew on each call, empty or not, and returns the first one whose id
            // matches.
            foreach (Slot slot in GetSlotList(false))
            {
                if (slot.SlotId == slotId)
                    return slot;
            }
            return null;
        }

        public void WaitForSlotEvent(bool dontBlock, ref bool eventOccured, ref uint slotId)
        {
            ulong id;
            // In non-blocking mode the call returns at once, with eventOccured false when nothing
            // has happened.
            m_library.WaitForSlotEvent(dontBlock ? WaitType.NonBlocking : WaitType.Blocking, out eventOccured, out id);
            // The ulong id is narrowed to uint, which drops any bits above 32.
            slotId = (uint)id;
        }
    }

    public class LowLevelPkcs11
    {
        internal LowLevelPkcs11(IntPtr libraryHandle)
        {
            LibraryHandle = libraryHandle;
        }

        public IntPtr LibraryHandle { get; private set; }
    }

    public class Slot
    {
        private readonly ISlot m_slot;

        internal Slot(ISlot slot)
        {
            m_slot = slot;
        }

        public uint SlotId
        {
            get { return (uint)m_slot.SlotId; }
        }

        public ISlotInfo GetSlotInfo()
        {
            return m_slot.GetSlotInfo();
        }

        public ITokenInfo GetTokenInfo()
        {
            return m_slot.GetTokenInfo();
        }

        public Session OpenSession(bool readOnly)
        {
            // Under PKCS#11, SetPin and creating token objects need a read-write session.
            return new Session(m_slot.OpenSession(readOnly ? SessionType.ReadOnly : SessionType.ReadWrite));
        }
    }

    public class Session
    {
        private readonly ISession m_session;

        internal Session(ISession session)
        {
            m_session = session;
        }

        public void Login(Common.CKU userType, string pin)
        {
            // The cast is by value, so CKU_SO and CKU_USER map to the PKCS#11 security officer and
            // normal user.
            m_session.Login((Net.Pkcs11Interop.Common.CKU)userType, pin);
        }

        public void SetPin(string oldPin, string newPin)
        {
            m_session.SetPin(oldPin, newPin);
        }

        /// <summary>
        /// PKCS#11 allows one search per session at a time: call FindObjectsInit, then FindObjects
        /// until it returns fewer than objectCount handles, then FindObjectsFinal before starting
        /// another search.
        /// </summary>
        public void FindObjectsInit(List<ObjectAttribute> template)
        {
            m_session.FindObjectsInit(ObjectAttribute.ToInterop(template));
        }

        public List<ObjectHandle> FindObjects(int objectCount)
        {
            List<ObjectHandle> handles = new List<ObjectHandle>();
            foreach (IObjectHandle handle in m_session.FindObjects(objectCount))
                handles.Add(new ObjectHandle(handle));
            return handles;
        }

        public void FindObjectsFinal()
        {
            m_session.FindObjectsFinal();
        }

        public List<ObjectAttribute> GetAttributeValue(ObjectHandle objectHandle, List<Common.CKA> attributes)
        {
            List<Net.Pkcs11Interop.Common.CKA> types = attributes.ConvertAll(a => (Net.Pkcs11Interop.Common.CKA)a);
            // The attributes come back in the order of the requested types, each wrapped anew.
            return m_session.GetAttributeValue(objectHandle.Handle, types).ConvertAll(a => new ObjectAttribute(a));
        }

        public ObjectHandle CreateObject(List<ObjectAttribute> attributes)
        {
            return new ObjectHandle(m_session.CreateObject(ObjectAttribute.ToInterop(attributes)));
        }
    }

    public class ObjectHandle
    {
        internal ObjectHandle(IObjectHandle handle)
        {
            Handle = handle;
        }

        /// <summary>
        /// This is internal, so code outside the assembly can pass handles around but cannot build
        /// or inspect them.
        /// </summary>
        internal IObjectHandle Handle { get; private set; }
    }

    public class ObjectAttribute
    {
        private readonly IObjectAttribute m_attribute;

        internal ObjectAttribute(IObjectAttribute attribute)
        {
            m_attribute = attribute;
        }

        public ObjectAttribute(Common.CKA type, Common.CKO value)
            : this(Pkcs11.Factories.ObjectAttributeFactory.Create((ulong)type, (ulong)value)) { }

        public ObjectAttribute(Common.CKA type, bool value)
            : this(Pkcs11.Factories.ObjectAttributeFactory.Create((ulong)type, value)) { }

        public ObjectAttribute(Common.CKA type, string value)
            : this(Pkcs11.Factories.ObjectAttributeFactory.Create((ulong)type, value)) { }

        public ObjectAttribute(Common.CKA type, byte[] value)
            : this(Pkcs11.Factories.ObjectAttributeFactory.Create((ulong)type, value)) { }

        public string GetValueAsString()
        {
            return m_attribute.GetValueAsString();
        }

        public byte[] GetValueAsByteArray()
        {
            return m_attribute.GetValueAsByteArray();
        }

        internal static List<IObjectAttribute> ToInterop(List<ObjectAttribute> attributes)
        {
            // Each attribute is unwrapped in list order; a null entry would throw here.
            return attributes.ConvertAll(a => a.m_attribute);
        }
    }
}
