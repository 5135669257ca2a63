/*
 * Keeps a singly linked list of token slots. Each node ties a module to one of its slots, along
 * with the token serial read when the node was created. A node also has fields for session, PIN,
 * flags and key and certificate lists, which the node itself only initializes. A slot is
 * identified by its module's LibId and TokenTypeId plus the slot id, not by object identity, so
 * the same slot met again through a fresh Slot wrapper finds its existing node. Every read or
 * change of the nodes happens under one static, re-entrant lock, so the public methods can call
 * the private index lookup and the indexer while holding it.
 */
using System;
using System.Collections.Generic;

namespace Styx.Token.UserManager
{
    /// <summary>
    /// One token slot of a loaded module, with what the tray program learnt of its token.
    /// </summary>
    internal class SlotDataNode
    {
        private SlotDataNode m_next;
        private ModuleDataNode m_ModuleNode;
        private Styx.Cryptoki.Slot m_Slot;
        private string m_TokenSerial;

        public Styx.Cryptoki.Session Session;
        public string PIN;
        public bool m_bAFRL;
        public bool m_bLCKW;
        public bool m_bInsertComplete;
        public List<string> m_ListKeys = new List<string>();
        public List<uint> m_ListKeyCodes = new List<uint>();
        public List<byte[]> m_ListKeyRaw = new List<byte[]>();
        public List<string> m_ListCerts = new List<string>();
        public List<uint> m_ListCertCodes = new List<uint>();
        public List<byte[]> m_ListCertRaw = new List<byte[]>();

        /// <summary>
        /// Reads the token's serial: "UNRECOGNIZED" for a token that is not initialized, "ERROR"
        /// when its information cannot be read.
        /// </summary>
        public SlotDataNode(ModuleDataNode _moduleNode, Styx.Cryptoki.Slot _slot)
        {
            m_next = null;
            m_ModuleNode = _moduleNode;
            m_Slot = _slot;
            try
            {
                Net.Pkcs11Interop.HighLevelAPI.ITokenInfo info = _slot.GetTokenInfo();
                // PKCS#11 pads the serial number with spaces, which is why it is trimmed.
                m_TokenSerial = info.TokenFlags.TokenInitialized ? info.SerialNumber.Trim() : "UNRECOGNIZED";
            }
            catch
            {
                // Any exception while reading token info is caught, so a node is still created and
                // the slot can still be found by IsSlotOf.
                m_TokenSerial = "ERROR";
            }
        }

        public void SetNextNode(SlotDataNode _nextNode)
        {
            m_next = _nextNode;
        }

        public SlotDataNode Next
        {
            get { return m_next; }
        }

        public ModuleDataNode ModuleNode
        {
            get { return m_ModuleNode; }
        }

        public Styx.Cryptoki.Slot Slot
        {
            get { return m_Slot; }
        }

        public string TokenSerial
        {
            get { return m_TokenSerial; }
        }

        public uint TokenTypeID
        {
            get { return m_ModuleNode.TokenTypeId; }
        }

        public string ModuleName
        {
            get { return m_ModuleNode.ModuleName; }
        }

        public bool IsSlotOf(ModuleDataNode _moduleNode, uint _slotId)
        {
            // Matching on ids rather than references lets a Slot from a new GetSlotList call find
            // the node made from an earlier one.
            return m_ModuleNode.LibId == _moduleNode.LibId && m_ModuleNode.TokenTypeId == _moduleNode.TokenTypeId &&
                m_Slot.SlotId == _slotId;
        }
    }

    internal class SlotDataList
    {
        private SlotDataNode m_headNode;
        private SlotDataNode m_tailNode;
        private int m_count;
        /// <summary>
        /// Because it is static, every SlotDataList in the process shares this one lock.
        /// </summary>
        private static readonly object m_lckList = new object();

        public int Count
        {
            get
            {
                lock (m_lckList)
                {
                    return m_count;
                }
            }
        }

        public SlotDataList()
        {
            lock (m_lckList)
            {
                m_headNode = null;
                m_tailNode = null;
                m_count = 0;
            }
        }

        public int IndexOfSlotData(ModuleDataNode _moduleNode, Styx.Cryptoki.Slot _slot)
        {
            // Null input is answered with -1 before the lock is taken.
            if (_moduleNode == null || _slot == null)
                return -1;
            return IndexOfSlotData(_moduleNode, _slot.SlotId);
        }

        private int IndexOfSlotData(ModuleDataNode _moduleNode, uint _slotId)
        {
            lock (m_lckList)
            {
                int index = 0;
                // Walks from the head counting positions, so index is the zero-based place of the
                // first match.
                for (SlotDataNode tmp = m_headNode; tmp != null; tmp = tmp.Next)
                {
                    if (tmp.IsSlotOf(_moduleNode, _slotId))
                        return index;
                    index++;
                }
                return -1;
            }
        }

        /// <summary>
        /// Returns the index of the slot, appending it first when it is not in the list yet. A
        /// null module or slot gives -1 and adds nothing.
        /// </summary>
        public int AddNewOnly(ModuleDataNode _moduleNode, Styx.Cryptoki.Slot _slot)
        {
            if (_moduleNode == null || _slot == null)
                return -1;

            lock (m_lckList)
            {
                // Search and append happen under the same lock, so two threads adding the same
                // slot get one node and the same index.
                int retIndex = IndexOfSlotData(_moduleNode, _slot);
                if (retIndex >= 0)
                    return retIndex;

                SlotDataNode newNode = new SlotDataNode(_moduleNode, _slot);
                // An empty list takes the node as head; otherwise the node follows the current
                // tail, which is never null while the head is set.
                if (m_headNode == null)
                    m_headNode = newNode;
                else
                    m_tailNode.SetNextNode(newNode);
                m_tailNode = newNode;
                m_count++;
                // The new node is last: with two nodes already in the list, it gets index 2 and
                // the count becomes 3.
                return m_count - 1;
            }
        }

        /// <summary>
        /// The same for a slot known by its id only; -1 when the module has no such slot.
        /// </summary>
        public int AddNewOnly(ModuleDataNode _moduleNode, uint _slotId)
        {
            if (_moduleNode == null)
                return -1;

            lock (m_lckList)
            {
                // Looking the id up first avoids asking the module for its slots when a node
                // already exists.
                int retIndex = IndexOfSlotData(_moduleNode, _slotId);
                if (retIndex >= 0)
                    return retIndex;
                // If the module's lookup returns null, the other overload answers -1 and adds
                // nothing.
                return AddNewOnly(_moduleNode, _moduleNode.Module.GetSlot(_slotId));
            }
        }

        /// <summary>
        /// Always returns the count after the call.
        /// </summary>
        public int RemoveSlot(ModuleDataNode _moduleNode, Styx.Cryptoki.Slot _slot)
        {
            lock (m_lckList)
            {
                // A null module or slot gives -1 here, so the count comes back unchanged.
                int index = IndexOfSlotData(_moduleNode, _slot);
                if (index < 0)
                    return m_count;

                // Both the node and its predecessor are found by walking from the head through the
                // indexer.
                SlotDataNode delNode = this[index];
                SlotDataNode preNode = index > 0 ? this[index - 1] : null;
                if (preNode == null)
                    m_headNode = delNode.Next;
                else
                    preNode.SetNextNode(delNode.Next);
                // Removing the last node moves the tail back: from A, B, C, removing C leaves B as
                // tail with a count of 2, and removing the only node leaves both head and tail
                // null.
                if (m_tailNode == delNode)
                    m_tailNode = preNode;
                m_count--;
                return m_count;
            }
        }

        public SlotDataNode this[int _position]
        {
            get
            {
                lock (m_lckList)
                {
                    // Valid positions run from 0 to m_count - 1, so an empty list rejects every
                    // position.
                    if (_position < 0 || _position > m_count - 1)
                        throw new Exception("Index of SlotList out of range.");

                    SlotDataNode tmp = m_headNode;
                    // Steps _position links from the head, so position 0 returns the head itself.
                    for (int i = 0; i < _position; i++)
                        tmp = tmp.Next;
                    return tmp;
                }
            }
        }
    }
}
