/*
 * Keeps a singly linked list of loaded Pkcs11 module objects, guarded by a lock. Each node holds
 * the module, a numeric module id and the native library handle read from the module. A pair
 * counts as already present when both the library handle and the id match, so AddNewOnly returns
 * the existing index instead of adding a duplicate. RemoveModule finds the index, walks to the
 * predecessor through the indexer, relinks around the node and then clears it. The lock is static,
 * so every ModuleDataList instance shares it, and the nested calls between these methods rely on
 * C# locks being reentrant on the owning thread.
 */
using System;
using StyxUtils;

namespace Styx.Token.UserManager
{
    internal class ModuleDataNode
    {
        /// <summary>
        /// Link to the following node, with null marking the tail. Only SetNextNode changes it.
        /// </summary>
        private ModuleDataNode m_next;
        private uint m_ModuleId;
        private Styx.Cryptoki.Pkcs11 m_Module;
        /// <summary>
        /// Snapshot of the module's library handle, taken when Module is assigned and exposed
        /// through LibId. The list's matching reads the handle from the module itself instead.
        /// </summary>
        private IntPtr m_LibraryHandle;

        public ModuleDataNode()
        {
            m_next = null;
            m_Module = null;
            m_ModuleId = 0;
            m_LibraryHandle = IntPtr.Zero;
        }

        public void SetNextNode(ModuleDataNode _nextNode)
        {
            m_next = _nextNode;
        }

        public string ModuleName
        {
            // Derived from the current id on each read, so it follows any later change made
            // through ModuleId.
            get { return SxUtils.GetModuleNameById(m_ModuleId); }
        }

        public uint TokenTypeId
        {
            get { return m_ModuleId; }
        }

        public Styx.Cryptoki.Pkcs11 Module
        {
            get { return m_Module; }
            set
            {
                m_Module = value;
                // The id is first derived from the calling thread's name. ModuleDataList assigns
                // ModuleId right after Module, so the explicit id replaces this value.
                m_ModuleId = SxUtils.GetModuleIdByName(System.Threading.Thread.CurrentThread.Name);
                // Reads through the new value, so assigning null throws here. Clear sets the field
                // to null directly instead.
                m_LibraryHandle = m_Module.LowLevelPkcs11.LibraryHandle;
            }
        }
        public IntPtr LibId
        {
            get { return m_LibraryHandle; }
        }

        internal uint ModuleId
        {
            get { return m_ModuleId; }
            set { m_ModuleId = value; }
        }

        /// <summary>
        /// Resets the payload but not the link. RemoveModule unlinks the node before clearing it.
        /// </summary>
        public void Clear()
        {
            m_Module = null;
            m_ModuleId = 0;
            m_LibraryHandle = IntPtr.Zero;
        }

        public ModuleDataNode Next
        {
            get { return m_next; }
        }
    }

    internal class ModuleDataList
    {
        private ModuleDataNode m_headNode;
        private ModuleDataNode m_tailNode;
        private int m_count;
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

        public ModuleDataList()
        {
            lock (m_lckList)
            {
                m_headNode = null;
                m_tailNode = m_headNode;
                m_count = 0;
            }
        }

        /// <summary>
        /// Walks from the head, counting positions. It returns the first position whose module
        /// library handle and id both equal the arguments, or -1, and a null module also gives -1.
        /// </summary>
        public int IndexOfModuleData(Styx.Cryptoki.Pkcs11 _module, uint _moduleId)
        {
            if (_module == null)
                return -1;
            lock (m_lckList)
            {
                int index = 0;
                try
                {
                    ModuleDataNode tmp = m_headNode;
                    while (tmp != null)
                    {
                        if (tmp.Module.LowLevelPkcs11.LibraryHandle == _module.LowLevelPkcs11.LibraryHandle && tmp.ModuleId == _moduleId)
                        {
                            // モジュールが見つかった場合
                            return index;
                        }
                        tmp = tmp.Next;
                        index++;
                    }

                }
                catch
                {
                    // Any exception during the walk, for example from a node whose Module is null,
                    // is reported as not found.
                    return -1;
                }
                return -1;
            }
        }

        /// <summary>
        /// Returns the position of the pair: the existing index when it is already listed,
        /// otherwise the index of the appended node. An empty list gives the first node 0, and with
        /// three nodes a new pair gets 3.
        /// </summary>
        public int AddNewOnly(Styx.Cryptoki.Pkcs11 _module, uint _moduleId)
        {
            if (_module == null)
                return -1;

            lock (m_lckList)
            {
                // With no head there is nothing to compare, so no duplicate check is needed. The
                // tail is reset as well, because removing the only node leaves it on the cleared
                // node.
                if (m_headNode == null)
                {
                    m_headNode = new ModuleDataNode();
                    m_tailNode = m_headNode;
                    m_headNode.SetNextNode(null);
                    m_headNode.Module = _module;
                    m_headNode.ModuleId = _moduleId;
                }
                else
                {
                    // 既に登録済みか確認する
                    int retIndex = IndexOfModuleData(_module, _moduleId);
                    if (retIndex >= 0)
                    {
                        return retIndex;

                    }
                    // 違かった場合
                    // 新たなノードを作成する
                    ModuleDataNode newNode = new ModuleDataNode();
                    newNode.SetNextNode(null);
                    newNode.Module = _module;
                    newNode.ModuleId = _moduleId;
                    m_tailNode.SetNextNode(newNode);
                    m_tailNode = newNode;
                }
                // Reached on both branches, but not when an existing index was returned, so the
                // count grows only for new nodes.
                m_count++;
                return m_count - 1;
            }
        }

        /// <summary>
        /// Returns the number of nodes left. A null module, an empty list or an absent pair all
        /// give the unchanged count.
        /// </summary>
        public int RemoveModule(Styx.Cryptoki.Pkcs11 _module, uint _moduleId)
        {
            if (_module == null)
                return Count;

            lock (m_lckList)
            {
                if (m_headNode == null)
                {
                    // 入っていない
                    return m_count;
                }

                int index = IndexOfModuleData(_module, _moduleId);
                if (index < 0)
                    return m_count;

                // The indexer walks again from the head. The index is in range because
                // IndexOfModuleData just found it under the same lock.
                ModuleDataNode delNode = this[index];
                if (m_headNode == delNode)
                {
                    // 先頭ノードが見つかった場合
                    m_headNode = delNode.Next;
                    delNode.Clear();
                    m_count--;
                    return m_count;
                }
                if (m_tailNode == delNode)
                {
                    // 末尾ノードが見つかった場合
                    m_tailNode = this[index - 1];
                    m_tailNode.SetNextNode(null);
                    delNode.Clear();
                    m_count--;
                    return m_count;
                }
                // それ以外のノードが見つかった場合
                ModuleDataNode preNode = this[index - 1];
                preNode.SetNextNode(delNode.Next);
                delNode.Clear();
                m_count--;
                return m_count;
            }
        }

        /// <summary>
        /// Position 0 returns the head without a range check, so an empty list yields null there.
        /// Other positions outside 0 to Count-1 throw, and reaching position n costs n link steps.
        /// </summary>
        public ModuleDataNode this[int _position]
        {
            get
            {
                lock (m_lckList)
                {
                    if (_position == 0)
                        return m_headNode;
                    if (_position < 0)
                        throw new Exception("Index of ModuleList out of range.");

                    if (_position > m_count - 1)
                        throw new Exception("Index of ModuleList out of range.");

                    ModuleDataNode tmp = m_headNode;
                    for (int i = 0; i < _position; i++)
                        tmp = tmp.Next;

                    return tmp;

                }
            }
        }
    }

}
