/*
 * Runs a tray application that loads each PKCS#11 library listed in modulesHash from the system
 * directory, tracks the tokens those libraries report, and hands data objects read from each token
 * to native CNGUnsafe routines. The constructor loads libraries one at a time: each gets its own
 * background thread, and a monitor handshake on _lckModuleLoad, bModuleLoad and ModuleLoadError
 * makes the constructor wait until that thread has finished its first scan. After the scan, each
 * module thread polls for slot events and calls InsertTokenObjects or EjectTokenObjects, which
 * update the shared static m_slotDataList. refreshMenuItems rebuilds the tray menu from that list
 * and is always marshalled to the thread captured in m_uiContext. An IPC server routes
 * WriteKeyPair requests to the first token that accepted an LCKW object, and OnApplicationExit
 * stops the polling threads through bAppExit before ejecting tokens.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Text;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;
using System.Security.Principal;
using System.Threading;
using System.Windows.Forms;

using AllaNex;
using AllaNex.X509Certificates;
using StyxUtils;
using Microsoft.Win32;

namespace Styx.Token.UserManager
{
	/// <summary>
	/// Derives from ApplicationContext, so a message loop can run without any main form; the only
	/// UI is the tray icon, its context menu and the modal dialogs opened from it.
	/// </summary>
	public class Main : ApplicationContext 
	{
        /// <summary>
        /// Guards bAppExit. OnApplicationExit sets the flag under this lock, and each module thread
        /// reads it under the same lock once per polling iteration.
        /// </summary>
        private static readonly object _lckAppExit = new object();
		/// <summary>
		/// Serializes the open–append–close cycle on the shared log file, because module threads,
		/// the UI thread and IPC calls all write to it.
		/// </summary>
		private static readonly object _lckLogging = new object();
		private static readonly object _lckMenu = new object();
		/// <summary>
		/// Monitor for the start-up handshake: a module thread sets bModuleLoad and ModuleLoadError
		/// and pulses this lock, while InitializeModules waits on it.
		/// </summary>
		private static readonly object _lckModuleLoad = new object();
		/// <summary>
		/// Static tray icon. refreshMenuItems replaces its context menu and changes its icon every
		/// time the token list changes.
		/// </summary>
		private static NotifyIcon m_tray;
		/// <summary>
		/// Captured in the constructor on the thread that built the tray. refreshMenuItems compares
		/// the current context against it to decide whether it must post itself over to this
		/// thread.
		/// </summary>
		private static SynchronizationContext m_uiContext;
        // Modules
        //
        private static Dictionary<string, string> modulesHash = new Dictionary<string, string>() {
									    {"iKey", "K1PK112.dll"}, 
									    {"eToken", "eTPKCS11.dll"},
									    {"ePass", "eps2003csp11.dll"} };
										
		/// <summary>
		/// Holds one node per library whose Pkcs11 object was created. moduleHandler adds the node
		/// and removes it again once its polling loop ends.
		/// </summary>
		private static ModuleDataList    m_moduleDataList;
		/// <summary>
		/// Slot nodes shared by every module thread. A position in this list is what menu item tags
		/// carry ("i" or "i:j"), so a tag only stays meaningful until the list changes and the menu
		/// is rebuilt.
		/// </summary>
		private static SlotDataList      m_slotDataList;

		/// <summary>
		/// Set once on application exit; every module thread leaves its polling loop once it sees
		/// the flag.
		/// </summary>
		private static bool          bAppExit;
		/// <summary>
		/// True once the current module thread has finished its initial load, whether it succeeded
		/// or failed. The waiting thread resets it to false before starting the next module.
		/// </summary>
		private static bool          bModuleLoad;
		/// <summary>
		/// Empty string after a successful load; otherwise the exception message plus stack trace,
		/// which InitializeModules rethrows and logs.
		/// </summary>
		private static string        ModuleLoadError;

		/// <summary>
		/// Order matters here: the tray must exist before m_uiContext is captured, and modules must
		/// be loaded before the first menu refresh so that tokens already present appear
		/// immediately.
		/// </summary>
		public Main()
		{
			// Subscribed first so that an exit at any later point still stops the module threads
			// and ejects tokens.
			Application.ApplicationExit += new EventHandler(this.OnApplicationExit);
			InitializeComponent();
			m_uiContext = SynchronizationContext.Current;
			// Truncates the log, so each run starts with an empty file.
			LogReset();
            //
            // гасим ключи, если уже работали
            //
            try
            {
                // The loop body ignores kv; the pair of eject calls simply runs once per entry of
                // modulesHash, with a 200 ms pause after each pair. Any exception from the native
                // calls is swallowed, so start-up continues regardless.
                foreach (KeyValuePair<string, string> kv in modulesHash)
                {
                    // The argument takes the same 0/1 value that the other native calls use for
                    // the plain variant and the "LM"-labelled variant.
                    CNGUnsafe.SxU_EjectAllTokens(0);
                    CNGUnsafe.SxU_EjectAllTokens(1);

                    Thread.Sleep(200);
                }
            }
            catch
            {
            }
      		// Blocks until every module thread has finished its first slot scan, including any
      		// login dialogs that scan opens.
      		InitializeModules();
            // Started after the modules are loaded. A failure here is only logged, and the
            // application keeps running without IPC.
            InitServerIPC();
			// Runs directly on the UI thread; calls made later from module threads reach the UI
			// through m_uiContext.
			this.refreshMenuItems();
			// May show one message box that lists keys and certificates which have expired or
			// expire within 30 days.
			this.refreshWarningMessages();
            //
            // запоминаем сертификат в реестре, чтобы использовать с ActiveX
            //
            this.autoRegActiveX();
		}
		
		/// <summary>
		/// Builds the start-up tray state: the "token removed" icon and a menu holding only the
		/// exit item. refreshMenuItems later replaces this menu.
		/// </summary>
		private void InitializeComponent()
		{
			m_tray = new NotifyIcon();
			m_tray.Visible = true;
			m_tray.Text = "TorraVio";
			m_tray.Icon = Resource.tknRemoved;
			ContextMenuStrip mnu = new ContextMenuStrip();
			ToolStripMenuItem Exit = new ToolStripMenuItem();
			Exit.Text = "Выход";
			Exit.Click += new EventHandler(this.CloseMenuItem_Click);
			Exit.Image = Resource.stateExit;
			mnu.Items.AddRange(new ToolStripItem[]{Exit});
			m_tray.ContextMenuStrip = mnu;
		}

        /// <summary>
        /// Exposes CTokenIPC as a SingleCall remoting object on the IPC channel, so each client
        /// call gets a fresh server instance. Incoming write requests reach WriteKeyPair through a
        /// static event.
        /// </summary>
        private void InitServerIPC()
        {
            try
            {
                //create the channel
                Hashtable props = new Hashtable();
                props["portName"] = "chStyxToken";

                //get the current user from the system,
                //this account is used to set rights to the underlying ACL of your
                //interprocess pipe, so only this user's processes reach WriteKeyPair.
                String CurrentUser = WindowsIdentity.GetCurrent().Name;
                // Limits the named pipe's access list to the account that is running this process.
                props.Add("authorizedGroup", CurrentUser);
                // The second argument asks remoting to enforce channel security. A channel with
                // the same port name that is already registered or in use throws, and the catch
                // below logs it.
                ChannelServices.RegisterChannel(new IpcServerChannel(props, null), true);

                //register the SingleCallObject from serverobject-class.
                //this type of SAO will create a new instance of the class for every client
                RemotingConfiguration.RegisterWellKnownServiceType(typeof(Styx.Token.Interfaces.CTokenIPC), "tokenIPC", WellKnownObjectMode.SingleCall);
                // The event is static, so WriteKeyPair is reached no matter which CTokenIPC
                // instance raises it.
                TokenIpcFuncHandler.WriteKeyPairEvent += new TokenIpcFuncHandler.WriteKeyPairDelegate(WriteKeyPair);
            }
            catch (Exception e)
            {
                LogString("IPC server error : " + e.Message);
            }
           
        }
		/// <summary>
		/// Loads the libraries strictly one after another: each thread must signal completion
		/// before the next starts, so login dialogs from different libraries never overlap at
		/// start-up.
		/// </summary>
		private void InitializeModules()
		{
            // The main thread is named "main" so its lines in the log can be told apart; module
            // threads are named after their library keys.
            System.Threading.Thread.CurrentThread.Name = "main";
			m_moduleDataList = new ModuleDataList();
			m_slotDataList = new SlotDataList();
			bAppExit = false;
            bModuleLoad = false;
			LogString("InitializeModules");

            foreach (KeyValuePair<string, string> kv in modulesHash)
            {
                try
                {
                    LogString("InitializeModules prepare to start: " + kv.Key);
                    // The thread name doubles as the parameter passed to the thread: moduleHandler
                    // reads it back and uses it as the key into modulesHash, so it must be one of
                    // those keys.
                    Thread thr = new Thread(moduleHandler);
                    thr.Name = kv.Key;
                    // Background threads do not keep the process alive after the message loop
                    // ends.
                    thr.IsBackground = true;
                    thr.Start();
                    // The flag is checked under the lock before waiting, so a Pulse sent before
                    // this thread reached Wait is not lost; the while loop also covers wakeups
                    // that arrive without the flag being set.
                    lock (_lckModuleLoad)
                    {
                        while (!bModuleLoad)
                        {
                            System.Threading.Monitor.Wait(_lckModuleLoad);
                        }
                        // Reset for the next module's handshake before the error check, so a
                        // failure here does not leave the flag set.
                        bModuleLoad = false;
                        if (ModuleLoadError != "")
                        {
                            // Thrown only to reach the catch below and log the failure; the loop
                            // then continues with the next library.
                            throw new Exception(ModuleLoadError);
                        }
                    }

                }
                catch (Exception e)
                {
                    LogString("InitializeModules exception: " + e.Message);
                }
            }
            // An empty module list means none of the listed libraries could be loaded; the
            // application keeps running with an empty menu.
            if (m_moduleDataList.Count == 0)
            {
                LogString("InitializeModules ERROR : Compatible token NOT FOUND");
            }
		}
		
		/// <summary>
		/// Thread body for one library. First it loads the library and registers the slots that
		/// already hold tokens, then it signals InitializeModules; after that it polls for slot
		/// events every 100 ms until bAppExit is set.
		/// </summary>
		private void moduleHandler()
		{
            string libName = Thread.CurrentThread.Name;
            string strLibPath = System.Environment.SystemDirectory;
            Styx.Cryptoki.Pkcs11 pkcs11;
            bool          bfReserved = false;
            uint          poSlot = 0;
            ModuleDataNode m_Node = null;

			LogString("moduleHandler Enter");

			try 
			{
                // For example, on the thread named "eToken" this gives the system directory
                // followed by \eTPKCS11.dll.
                strLibPath = strLibPath + @"\" + modulesHash[libName];
                if (!File.Exists(strLibPath))
					throw( new Exception("Error Module: " + libName + " library: '" + strLibPath + "' not found.") );

                
                pkcs11 = new Styx.Cryptoki.Pkcs11(strLibPath, true, true);

                // The returned index selects the module node that every slot of this library is
                // linked to, both in m_slotDataList and in the insert and eject calls.
                int indexModule = m_moduleDataList.AddNewOnly(pkcs11, SxUtils.GetModuleIdByName(libName));
                m_Node = m_moduleDataList[indexModule];

                // The true argument asks for slots with a token present only, so empty readers are
                // not registered at start-up.
                List<Styx.Cryptoki.Slot> slots = pkcs11.GetSlotList(true);
                foreach (Styx.Cryptoki.Slot slot in slots)
                {
                    // A negative index means no slot node is available, so that slot's objects are
                    // not read.
                    int indexSlot = m_slotDataList.AddNewOnly(m_Node, slot);
                    if (indexSlot >= 0)
                        this.InsertTokenObjects(m_Node, m_slotDataList[indexSlot].Slot);
                }
            } 
			catch(Exception e) 
			{
                // Failure path: records the error and wakes the waiting constructor, then ends the
                // thread before it reaches the polling loop, so this library never reports slot
                // events.
                lock (_lckModuleLoad)
                {
                    bModuleLoad = true;
                    ModuleLoadError = e.Message + "\n\t\t\tStack Trace: " + e.StackTrace;
                    System.Threading.Monitor.Pulse(_lckModuleLoad);
                    return;
                }
            }
            // Success path: the empty string tells InitializeModules that no error occurred.
            lock (_lckModuleLoad)
            {
                bModuleLoad = true;
                ModuleLoadError = "";
                System.Threading.Monitor.Pulse(_lckModuleLoad);
            }
			
			LogString("moduleHandler SLOT MAIN LOOP for: " + libName);
			while(true)
			{
                // The 100 ms sleep caps the polling rate; the exit check at the bottom of the loop
                // runs about this often.
                Thread.Sleep(100);

                try
                {
                    //
                    // функция магическая, но в нашей библиотеке она только получает имя слота
                    // без ожидания, В ЛЮБОМ СЛУЧАЕ, это функция висит в цикле, чтобы вставка слотов всегда
                    // была обработана.
                    //
                    try
                    {
                        // bfReserved and poSlot are outputs; the code below treats a true
                        // bfReserved as an event on slot poSlot.
                        pkcs11.WaitForSlotEvent(true, ref bfReserved, ref poSlot);
                    }
                    catch (Exception e1)
                    {
                        // Matched by exact message text. This failure is treated as an event on
                        // the last known poSlot, which forces a recheck of that slot; any other
                        // error goes to the outer catch, is logged, and polling continues.
                        if (e1.Message == "Method C_WaitForSlotEvent returned CKR_FUNCTION_FAILED")
                        {
                            bfReserved = true;
                        }
                        else
                            throw (e1);
                    }
                    if (bfReserved)
                    {
                        // A new slot node is added only while the library reports at least one
                        // slot holding a token.
                        if (pkcs11.GetSlotList(true).Count > 0)
                            m_slotDataList.AddNewOnly(m_Node, poSlot); // добавляем новый слот если образуется в нем токен
                        for (int i = 0; i < m_slotDataList.Count; i++)
                        {
                            // Slot ids are only unique within one library, so a node must match
                            // both the module id and the slot id.
                            if (m_slotDataList[i].TokenTypeID == SxUtils.GetModuleIdByName(libName) &&
                                m_slotDataList[i].Slot.SlotId == poSlot)
                            {
                                // Re-reads the slot's presence flag instead of relying on the
                                // event, so a repeated event on a slot already handled only
                                // repeats the same insert or eject.
                                if (m_slotDataList[i].Slot.GetSlotInfo().SlotFlags.TokenPresent)
                                {
                                    InsertTokenObjects(m_Node, m_slotDataList[i].Slot);
                                }
                                else
                                {
                                    EjectTokenObjects(m_Node, m_slotDataList[i].Slot);
                                }
                            }
                        }
                    }
                } 
                catch(Exception e) 
                {
                    LogString(e.Message + "\n\t\t\tStack Trace: " + e.StackTrace);
                }
                // Checked once per iteration, so a thread leaves the loop within roughly one
                // polling cycle after exit is requested.
                lock (_lckAppExit)
                {
                    if (bAppExit)
                        break;
                }
            }
			// Класс Pkcs11 закрывать нельзя.
            m_moduleDataList.RemoveModule(pkcs11, SxUtils.GetModuleIdByName(libName));
            // Reached only after the exit flag stops the loop and the module node has been
            // removed.
            LogString("Correct exit");
        }
		
		/// <summary>
		/// Runs on a module thread. It logs in to the token, reads its data objects and passes them
		/// to the native routines by label, fills the slot node's lists of keys and certificates,
		/// and then refreshes the UI state.
		/// </summary>
		private void InsertTokenObjects(ModuleDataNode _moduleNode, Styx.Cryptoki.Slot _slot)
		{
			try
			{
				// Returns the index of the node that is already registered for this slot, or of a
				// new one, so repeated insert events reuse the same node.
				int indSlot = m_slotDataList.AddNewOnly(_moduleNode, _slot);
				SlotDataNode m_SlotNode = m_slotDataList[indSlot];

                // Marker serials and tokens already processed are skipped, apart from a menu
                // refresh, so a slot that keeps reporting events is not logged in to again.
                if (m_SlotNode.TokenSerial == "ERROR" ||
                    m_SlotNode.TokenSerial.Contains("NO-PKI") ||
                    m_SlotNode.TokenSerial == "UNRECOGNIZED" ||
                    m_SlotNode.m_bInsertComplete)
                {
                    this.refreshMenuItems();
                    return;
                }

				// The session is stored on the node and reused later by ShowPinDialog and
				// WriteKeyPair.
				m_SlotNode.Session = m_SlotNode.Slot.OpenSession(false);
       			// Opens a modal dialog from this module thread unless the stored PIN logs in on
       			// its own; the scan waits until the dialog closes.
       			ShowLoginDialog(m_SlotNode);
				
				// The template matches every object of class CKO_DATA; one FindObjects call
				// returns at most 255 handles, and no second call is made.
				List<Styx.Cryptoki.ObjectAttribute> template = new List<Styx.Cryptoki.ObjectAttribute>();
				template.Add(new Styx.Cryptoki.ObjectAttribute(Styx.Cryptoki.Common.CKA.CKA_CLASS, Styx.Cryptoki.Common.CKO.CKO_DATA));
				m_SlotNode.Session.FindObjectsInit(template);
				List<Styx.Cryptoki.ObjectHandle> foundObjects = m_SlotNode.Session.FindObjects(255);
				m_SlotNode.Session.FindObjectsFinal();

                int PID = Process.GetCurrentProcess().Id;
                
				// First pass: only an object labelled "AFRL" matters here. All other objects are
				// processed only if the native routine accepts it, which sets m_bAFRL.
				foreach(Styx.Cryptoki.ObjectHandle foundObject in foundObjects)
				{
					List<Styx.Cryptoki.Common.CKA> attributes = new List<Styx.Cryptoki.Common.CKA>();
					attributes.Add(Styx.Cryptoki.Common.CKA.CKA_LABEL);
					attributes.Add(Styx.Cryptoki.Common.CKA.CKA_VALUE);
					List<Styx.Cryptoki.ObjectAttribute> foundAttributes = m_SlotNode.Session.GetAttributeValue(foundObject, attributes);
				    // Index 0 is the label and index 1 the value, following the order in which the
				    // attributes were requested.
				    string keyName = foundAttributes[0].GetValueAsString();
					if ("AFRL" == keyName)
					{
						// TokenSerial is a hex string; its bytes identify the token to the native
						// routines.
						byte[] baTokenSerial = SxUtils.HexStringToByteArray(m_SlotNode.TokenSerial);
						uint rc = CNGUnsafe.Styx_SetAFRL(m_SlotNode.TokenTypeID, baTokenSerial, (uint)baTokenSerial.Length,
							foundAttributes[1].GetValueAsByteArray(), (uint)foundAttributes[1].GetValueAsByteArray().Length,
                            PID);
						LogString("Styx_SetAFRL : " + rc.ToString("X8"));
						if (0 == rc)
							m_SlotNode.m_bAFRL = true;
					}
				}
				if (m_SlotNode.m_bAFRL)
				{
					foreach(Styx.Cryptoki.ObjectHandle foundObject in foundObjects)
					{
						List<Styx.Cryptoki.Common.CKA> attributes = new List<Styx.Cryptoki.Common.CKA>();
						attributes.Add(Styx.Cryptoki.Common.CKA.CKA_LABEL);
						attributes.Add(Styx.Cryptoki.Common.CKA.CKA_VALUE);
						List<Styx.Cryptoki.ObjectAttribute> foundAttributes = m_SlotNode.Session.GetAttributeValue(foundObject, attributes);
						string keyName = foundAttributes[0].GetValueAsString();
						// The length check guards Substring(0, 3), and the prefix comparison is
						// case-insensitive. For example, the label "eckSign" matches, and the key
						// is listed as "Sign".
						if (2 < keyName.Length && keyName.Substring(0,3).ToUpper() == "ECK")
						{
							byte[] baTokenSerial = SxUtils.HexStringToByteArray(m_SlotNode.TokenSerial);
							// The buffer is sized to the object value. The native call reports in
							// cbRawCert how many bytes it wrote, and only that many are copied: a
							// 1200-byte value with cbRawCert 900 gives a 900-byte array.
							byte[] baRawCert = new byte[foundAttributes[1].GetValueAsByteArray().Length];
							uint cbRawCert = 0;
							uint rc = CNGUnsafe.Styx_SetECKV(m_SlotNode.TokenTypeID, baTokenSerial, (uint)baTokenSerial.Length,
								foundAttributes[1].GetValueAsByteArray(), (uint)foundAttributes[1].GetValueAsByteArray().Length,
                                PID, baRawCert, ref cbRawCert, 0);
							// m_ListKeys, m_ListKeyCodes and m_ListKeyRaw stay parallel: each
							// branch adds exactly one entry to each list, so index j in a menu tag
							// refers to the same key in all three.
							m_SlotNode.m_ListKeys.Add(keyName.Substring(3));
							m_SlotNode.m_ListKeyCodes.Add(rc);
							if (cbRawCert > 0)
							{
								byte[] rawCert = new byte[cbRawCert];
								for (int i = 0; i < cbRawCert; i++)
									rawCert[i] = baRawCert[i];
								m_SlotNode.m_ListKeyRaw.Add(rawCert);
								LogString("cbRawCert : " + cbRawCert.ToString());
							}
							else
							{
								// An empty array keeps the lists aligned; CheckCertKeyDate and
								// ShowKeyDialog treat length zero as "no certificate".
								baRawCert = new byte[0];
								m_SlotNode.m_ListKeyRaw.Add(baRawCert);
								LogString("cbRawCert : 0");
							}
							LogString("Styx_SetECKV : " + rc.ToString("X8"));
						}
						// Same as the ECK branch, but the call passes variant 1 and the listed
						// name is prefixed with "LM|".
						if (2 < keyName.Length && keyName.Substring(0, 3).ToUpper() == "ELK")
						{
							byte[] baTokenSerial = SxUtils.HexStringToByteArray(m_SlotNode.TokenSerial);
							byte[] baRawCert = new byte[foundAttributes[1].GetValueAsByteArray().Length];
							uint cbRawCert = 0;
							uint rc = CNGUnsafe.Styx_SetECKV(m_SlotNode.TokenTypeID, baTokenSerial, (uint)baTokenSerial.Length,
								foundAttributes[1].GetValueAsByteArray(), (uint)foundAttributes[1].GetValueAsByteArray().Length,
                                PID, baRawCert, ref cbRawCert, 1);
							m_SlotNode.m_ListKeys.Add("LM|" + keyName.Substring(3));
							m_SlotNode.m_ListKeyCodes.Add(rc);
							if (cbRawCert > 0)
							{
								byte[] rawCert = new byte[cbRawCert];
								for (int i = 0; i < cbRawCert; i++)
									rawCert[i] = baRawCert[i];
								m_SlotNode.m_ListKeyRaw.Add(rawCert);
								LogString("cbRawCert : " + cbRawCert.ToString());
							}
							else
							{
								baRawCert = new byte[0];
								m_SlotNode.m_ListKeyRaw.Add(baRawCert);
								LogString("cbRawCert : 0");
							}
							LogString("Styx_SetELKV : " + rc.ToString("X8"));
						}
						// Unlike the key branches, the native call returns no length here, so the
						// whole buffer, sized to the object value, is stored as the raw
						// certificate.
						if (2 < keyName.Length && keyName.Substring(0, 3).ToUpper() == "ECR")
						{
							byte[] baTokenSerial = SxUtils.HexStringToByteArray(m_SlotNode.TokenSerial);
							byte[] baRawCert = new byte[foundAttributes[1].GetValueAsByteArray().Length];
							uint rc = CNGUnsafe.Styx_SetECRV(m_SlotNode.TokenTypeID, baTokenSerial, (uint)baTokenSerial.Length,
							foundAttributes[1].GetValueAsByteArray(), (uint)foundAttributes[1].GetValueAsByteArray().Length,
								baRawCert, 0);
							m_SlotNode.m_ListCerts.Add(keyName.Substring(3));
							m_SlotNode.m_ListCertCodes.Add(rc);
							m_SlotNode.m_ListCertRaw.Add(baRawCert);
							LogString("Styx_SetECRV : " + rc.ToString("X8"));
						}
						// Same as the ECR branch, but with variant 1 and the "LM|" prefix on the
						// listed name.
						if (2 < keyName.Length && keyName.Substring(0, 3).ToUpper() == "ELR")
						{
							byte[] baTokenSerial = SxUtils.HexStringToByteArray(m_SlotNode.TokenSerial);
							byte[] baRawCert = new byte[foundAttributes[1].GetValueAsByteArray().Length];
							uint rc = CNGUnsafe.Styx_SetECRV(m_SlotNode.TokenTypeID, baTokenSerial, (uint)baTokenSerial.Length,
							foundAttributes[1].GetValueAsByteArray(), (uint)foundAttributes[1].GetValueAsByteArray().Length,
								baRawCert, 1);
							m_SlotNode.m_ListCerts.Add("LM|" + keyName.Substring(3));
							m_SlotNode.m_ListCertCodes.Add(rc);
							m_SlotNode.m_ListCertRaw.Add(baRawCert);
							LogString("Styx_SetELRV : " + rc.ToString("X8"));
						}
						// Exact label match. On success m_bLCKW makes this token the one that
						// WriteKeyPair writes to.
						if ("LCKW" == keyName)
						{
							byte[] baTokenSerial = SxUtils.HexStringToByteArray(m_SlotNode.TokenSerial);
							uint rc = CNGUnsafe.Styx_SetLCKW(m_SlotNode.TokenTypeID, baTokenSerial, (uint)baTokenSerial.Length,
								foundAttributes[1].GetValueAsByteArray(), (uint)foundAttributes[1].GetValueAsByteArray().Length, 
                                0);
							LogString("Styx_SetLCKW : " + rc.ToString("X8"));
							if (0 == rc)
								m_SlotNode.m_bLCKW = true;
						}
					}
				}
				// Set only if the whole scan finished without an exception, so a failed scan is
				// retried, login included, on the next insert event for this slot.
				m_SlotNode.m_bInsertComplete = true;
            }
			catch (Exception e)
			{
                LogString(e.Message);
            }
			// Runs on both success and failure. refreshMenuItems posts itself to the UI thread,
			// while refreshWarningMessages may show its message box on this module thread.
			this.refreshMenuItems();
            this.refreshWarningMessages();
            this.autoRegActiveX();
		}
		
		/// <summary>
		/// Removes a slot's node, first telling the native layer to eject the token under both
		/// variants unless the serial is one of the marker values.
		/// </summary>
		private void EjectTokenObjects(ModuleDataNode _moduleNode, Styx.Cryptoki.Slot _slot)
		{
			int indSlot;
			SlotDataNode m_SlotNode = null;

			// A negative index means the slot has no node; the native eject is then skipped, but
			// RemoveSlot still runs below.
			indSlot = m_slotDataList.IndexOfSlotData(_moduleNode, _slot);
			if (indSlot >= 0)
			{
				m_SlotNode = m_slotDataList[indSlot];
			}

            try
            {
                if (m_SlotNode != null)
                {
                    // Tokens carrying a marker serial were never passed to the native routines, so
                    // they are only dropped from the list.
                    if (m_SlotNode.TokenSerial == "ERROR" || 
                        m_SlotNode.TokenSerial.Contains("NO-PKI") ||
                        m_SlotNode.TokenSerial == "UNRECOGNIZED")
                    {
                        m_slotDataList.RemoveSlot(_moduleNode, _slot);
                        this.refreshMenuItems();
                        return;
                    }
                
				    byte[] baTokenSerial = SxUtils.HexStringToByteArray(m_SlotNode.TokenSerial);
				    // Variant 0 pairs with the ECK/ECR objects and variant 1 with the "LM|" ones,
				    // the same split InsertTokenObjects uses.
				    uint rc = CNGUnsafe.Styx_EjectToken(m_SlotNode.TokenTypeID, baTokenSerial, (uint)baTokenSerial.Length, 0);
				    LogString("Styx_EjectToken : " + rc.ToString("X8"));

                    rc = CNGUnsafe.Styx_EjectToken(m_SlotNode.TokenTypeID, baTokenSerial, (uint)baTokenSerial.Length, 1);
                    LogString("Styx_EjectToken (LM) : " + rc.ToString("X8"));
                }
                m_slotDataList.RemoveSlot(_moduleNode, _slot);
            }
            catch (Exception e)
            {
                LogString(e.Message);
            }
            this.refreshMenuItems();
        }
		
		/// <summary>
		/// Shutdown order: set the flag, give module threads a second to leave their 100 ms polling
		/// loops and remove their modules, then eject every token and hide the icon.
		/// </summary>
		private void OnApplicationExit(object sender, EventArgs e)
		{
            lock (_lckAppExit)
            {
                bAppExit = true;
            }
            Thread.Sleep(1000);
            //
            // гасим ключи, если уже работали
            //
            try
            {
                foreach (KeyValuePair<string, string> kv in modulesHash)
                {
                    CNGUnsafe.SxU_EjectAllTokens(0);
                    CNGUnsafe.SxU_EjectAllTokens(1);
                    Thread.Sleep(200);
                }
            }
            catch
            {
            }
			// Hiding the icon stops it from staying in the notification area after the process
			// ends.
			m_tray.Visible = false;
		}
		
		private void CloseMenuItem_Click(object sender, EventArgs e)
		{
			// The default button is the second one ("No"), so pressing Enter does not exit.
			if (MessageBox.Show("Внимание! Завершение программы влечет за собой остановку функций ЭЦП и шифрования работающих программ, использующих ключи на токенах. Вы подверждаете выход?", "TorraVio", 
				MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) == DialogResult.Yes)
			{
				Application.Exit();
			}
		}
		
		/// <summary>
		/// Parses a menu tag of the form "slot:object". "2:5" returns 0 with outputs 2 and 5. "3:"
		/// returns -1 with slot 3. "x:1" throws inside, is logged, and returns -1 with 0 and 0. The
		/// outputs are always assigned.
		/// </summary>
		private static int convertTag(string Tag, out int idxSlot, out int idxCertKey)
		{
			int rc = -1;
			int slot_id     = 0;
			int certkey_id  = 0;
			try
			{
				if (0 < Tag.Length) 
				{
					int pos = Tag.IndexOf(':');
					if (0 <= pos)
					{
						slot_id = Convert.ToInt32(Tag.Substring(0, pos));
						if (0 < Tag.Length - pos - 1)
						{
							certkey_id = Convert.ToInt32(Tag.Substring(pos + 1, Tag.Length - pos - 1));
							rc         = 0;
						}
					}
				}
			}
			catch(Exception e)
			{
				LogString("ERROR: convertTag " + e.Message + "\n" + e.StackTrace);
			}
			idxSlot    = slot_id;
			idxCertKey = certkey_id;
			return rc;
		}
		/// <summary>
		/// Classifies certificate j of slot i: -1 unknown (empty data or any exception, including a
		/// bad index), 1 expired, 2 expiring in under 30 days, 0 otherwise. A NotAfter 10 days away
		/// gives 2; one 45 days away gives 0.
		/// </summary>
		private int CheckCertDate(int idxSlot, int idxCert)
		{
            int rez = -1; // Дата не определена
			try
			{
				if (m_slotDataList[idxSlot].m_ListCertRaw[idxCert].Length != 0)
				{
					X509Certificate2 new_cert = new X509Certificate2(m_slotDataList[idxSlot].m_ListCertRaw[idxCert]);
					DateTime curDate          = DateTime.Now;
					if (new_cert.NotAfter <= curDate)
					{
						rez = 1; // Дата истекла
					}
					else if ((new_cert.NotAfter - curDate).TotalDays < 30)
					{
						rez = 2; // Дата стареет
					}
					else
					{
						rez = 0; // Нормальная дата
					}
				}
				else
					rez = -1; // Дата не определена
            }
			catch(Exception e)
			{
				LogString("ERROR: CheckCertDate " + e.Message + "\n" + e.StackTrace);
            }
			return rez;
        }
		/// <summary>
		/// Same classification as CheckCertDate, but applied to the certificates returned for keys
		/// in m_ListKeyRaw.
		/// </summary>
		private int CheckCertKeyDate(int idxSlot, int idxCertKey)
		{
            int rez = -1; // Дата не определена
			try
			{
				if (m_slotDataList[idxSlot].m_ListKeyRaw[idxCertKey].Length != 0)
				{
					X509Certificate2 new_cert = new X509Certificate2(m_slotDataList[idxSlot].m_ListKeyRaw[idxCertKey]);
					DateTime curDate          = DateTime.Now;
					if (new_cert.NotAfter <= curDate)
					{
						rez = 1; // Дата истекла
					}
					else if ((new_cert.NotAfter - curDate).TotalDays < 30)
					{
						rez = 2; // Дата стареет
					}
					else
					{
						rez = 0; // Нормальная дата
					}
				}
				else
					rez = -1; // Дата не определена
            }
			catch(Exception e)
			{
				LogString("ERROR: CheckCertKeyDate " + e.Message + "\n" + e.StackTrace);
            }
			return rez;
        }
        /// <summary>
        /// Click handler for a certificate menu item. The tag "i:j" selects entry j of
        /// m_ListCertRaw on slot i; a bad tag or empty data returns without showing anything.
        /// </summary>
        private void ShowCertDialog(Object sender, EventArgs e)
		{
			ToolStripItem tsi            = (ToolStripItem)sender;
            int           indSlotDataRec = 0;
            int           indObjectRec   = 0;
            if (convertTag(tsi.Tag.ToString(), out indSlotDataRec, out indObjectRec) < 0)
                return;
            if (m_slotDataList[indSlotDataRec].m_ListCertRaw[indObjectRec].Length == 0)
                return;

            // Created outside the try block, so it is disposed even when parsing or display
            // throws.
            CertKeyInfoForm frm = new CertKeyInfoForm();
			try
			{
                X509Certificate2 new_cert = new X509Certificate2(m_slotDataList[indSlotDataRec].m_ListCertRaw[indObjectRec]);
				frm.dtFrom = new_cert.NotBefore;
				frm.tbFrom.Text = new_cert.NotBefore.ToString("dd MMMM yyyy HH:mm:ss");
				frm.dtTo = new_cert.NotAfter;
				frm.tbTo.Text = new_cert.NotAfter.ToString("dd MMMM yyyy HH:mm:ss");
				frm.tbSubject.Text = ((System.Security.Cryptography.X509Certificates.X509Certificate)new_cert).Subject;
				frm.tbFingerprint.Text = new_cert.Thumbprint;
				frm.tbCertNum.Text = new_cert.SerialNumber;
                frm.tbAlgorithm.Text = new_cert.PublicKey.Oid.FriendlyName;

                frm.lblVpnString.Visible = false;
                frm.tbVpnString.Visible = false;
                frm.btnVpnstr2Clipboard.Visible = false;

                // Which controls are shown depends only on the public-key algorithm OID: the two
                // listed values hide the private-key group, and any other OID shows the encryption
                // button and relabels the group.
                if ((new_cert.PublicKey.Oid.Value == "1.2.860.1.7.3") ||
                    (new_cert.PublicKey.Oid.Value == "1.2.860.3.15.1.1.2.1"))
                {
                    frm.gbPrivKey.Visible = false;
                }
                else
                {
                    frm.btnSignAS.Visible = false;
                    frm.btnCipherAS.Visible = true;
                    frm.gbPrivKey.Text = "Открытый ключ удаленной стороны";
                }
                frm.cbMode.Text = "Использовать шифрование";
                frm.cbMode.Visible = true;

                frm.ShowDialog();
			}
			catch(Exception ex)
			{
				LogString("ERROR: ShowCertDialog " + ex.Message + "\n" + ex.StackTrace);
			}
			frm.Dispose();
		}
		
		/// <summary>
		/// Click handler for a key menu item. It reads m_ListKeyRaw through the same "i:j" tag
		/// format that ShowCertDialog uses.
		/// </summary>
		private static void ShowKeyDialog(object sender, EventArgs e)
		{
			ToolStripItem tsi            = (ToolStripItem)sender;
            int           indSlotDataRec = 0;
            int           indObjectRec   = 0;
            if (convertTag(tsi.Tag.ToString(), out indSlotDataRec, out indObjectRec) < 0)
                return;
            if (m_slotDataList[indSlotDataRec].m_ListKeyRaw[indObjectRec].Length == 0)
                return;
            CertKeyInfoForm frm = new CertKeyInfoForm();
			try
			{
                X509Certificate2 new_cert = new X509Certificate2(m_slotDataList[indSlotDataRec].m_ListKeyRaw[indObjectRec]);
				frm.dtFrom = new_cert.NotBefore;
				frm.tbFrom.Text = new_cert.NotBefore.ToString("dd MMMM yyyy HH:mm:ss");
				frm.dtTo = new_cert.NotAfter;
				frm.tbTo.Text = new_cert.NotAfter.ToString("dd MMMM yyyy HH:mm:ss");
				frm.tbSubject.Text = ((System.Security.Cryptography.X509Certificates.X509Certificate)new_cert).Subject;
				frm.tbFingerprint.Text = new_cert.Thumbprint;
				frm.tbCertNum.Text = new_cert.SerialNumber;
                frm.tbAlgorithm.Text = new_cert.PublicKey.Oid.FriendlyName;

                // The connection string is filled in only for this one OID; otherwise its controls
                // are hidden.
                if (new_cert.PublicKey.Oid.Value != "1.2.643.2.2.19")
                {
                    frm.lblVpnString.Visible = false;
                    frm.tbVpnString.Visible = false;
                    frm.btnVpnstr2Clipboard.Visible = false;
                }
                else
                {
                    // Format: "styxtoken " followed by module name, token serial and certificate
                    // thumbprint, separated by colons.
                    frm.tbVpnString.Text = "styxtoken " + m_slotDataList[indSlotDataRec].ModuleName + ":" + m_slotDataList[indSlotDataRec].TokenSerial + ":" + new_cert.Thumbprint;
                }

                frm.btnSignAS.Visible = true;
                frm.btnCipherAS.Visible = false;
                frm.cbMode.Text = "Использовать тихий режим";
                frm.cbMode.Visible = true;

                frm.ShowDialog();
			}
			catch(Exception ex)
			{
				LogString("ERROR: ShowCertDialog " + ex.Message + "\n" + ex.StackTrace);
			}
			frm.Dispose();
		}
		
		/// <summary>
		/// Click handler for "Change PIN". Its tag holds only the slot index. On OK it changes the
		/// PIN in the stored session and then replaces the node's PIN hash with the hash of the new
		/// PIN.
		/// </summary>
		private void ShowPinDialog(object sender, EventArgs e)
		{
			ToolStripItem tsi     = (ToolStripItem)sender;
			int           indSlot = 0;
			ChangePinForm frm = new ChangePinForm();
			try
			{
				indSlot = Convert.ToInt32(tsi.Tag.ToString());
				frm.lblTokenType.Text = m_slotDataList[indSlot].ModuleName;
				frm.lblTokenSerial.Text = m_slotDataList[indSlot].TokenSerial;
				frm.pinHashLE = m_slotDataList[indSlot].PIN;
				frm.tbPIN.Focus();
				
				switch (frm.ShowDialog())
				{
                    case DialogResult.OK:
                        try
                        {
                            m_slotDataList[indSlot].Session.SetPin(frm.tbPIN.Text, frm.tbNewPIN1.Text);
                            SxHashAlgorithm hashAlg = new SxHashAlgorithm("GOST_R_34.11-94", "AllaNex Provider");
                            // Kept in step with ShowLoginDialog, which stores the same hash of the
                            // PIN used at login.
                            m_slotDataList[indSlot].PIN = hashAlg.GetHashHexLE(Encoding.UTF8.GetBytes(frm.tbNewPIN1.Text));
                            MessageBox.Show("PIN успешно изменен.\nДля корректного продолжения работы необходимо\nизвлечь токен.", "Смена PIN", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        }
                        catch (Exception ex)
                        {
                            LogString("ERROR ShowPinDialog : " + ex.Message + "\n" + ex.StackTrace);
                            // Matched by exact message text to give a specific message for a bad
                            // PIN length; any other failure shows the raw message.
                            if (ex.Message == "Method C_SetPIN returned CKR_PIN_LEN_RANGE")
                            {
                                MessageBox.Show("Некорректная длина пароля", "TorraVio", MessageBoxButtons.OK, MessageBoxIcon.Error);
                            }
                            else
                            {
                                MessageBox.Show("Ошибка смены PIN: " + ex.Message, "TorraVio", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                            }
                        }
                        break;

                    case DialogResult.Cancel:
                        frm.Close();
                        break;
                }
			}
			catch(Exception ex)
			{
				LogString("ERROR: ShowPinDialog " + ex.Message + "\n" + ex.StackTrace);
			}
			frm.Dispose();
		}
		
		/// <summary>
		/// Click handler on a token's root item. It asks the native layer whether a PIN is stored
		/// for this token and sets up the dialog's auto-login state from the answer.
		/// </summary>
		private void ShowTokenDialog(object sender, EventArgs e)
		{
			ToolStripItem tsi     = (ToolStripItem)sender;
			int           indSlot = 0;
			uint          rc = 0;
			AutoLogonForm frm = new AutoLogonForm();
			try
			{
				indSlot = Convert.ToInt32(tsi.Tag.ToString());
				frm.lblTokenType.Text = m_slotDataList[indSlot].ModuleName;
				frm.lblTokenSerial.Text = m_slotDataList[indSlot].TokenSerial;
                frm.dwTokenType = m_slotDataList[indSlot].TokenTypeID;
				byte[] baTokenSerial = SxUtils.HexStringToByteArray(m_slotDataList[indSlot].TokenSerial);
				rc = CNGUnsafe.SxU_ChkPIN(m_slotDataList[indSlot].TokenTypeID, baTokenSerial, (uint)baTokenSerial.Length);
				frm.pinHashLE = m_slotDataList[indSlot].PIN;
				// A return code of 0 is shown as "auto-login enabled"; any other code is shown as
				// disabled.
				if (0 == rc)
				{
					frm.bAutoLogonEnabled = true;
					frm.btnAutoLogon.Text = "Отключить автовход";
                    frm.lblStatus.BackColor = System.Drawing.Color.Orange;
					frm.lblStatus.Text = "Автовход включен";
					frm.tbStatus.Text = "Введите PIN и отключите автовход.";
				}
				else
				{
					frm.bAutoLogonEnabled = false;
					frm.btnAutoLogon.Text = "Включить автовход";
                    frm.lblStatus.BackColor = System.Drawing.Color.LightGreen;
					frm.lblStatus.Text = "Автовход отключен";
					frm.tbStatus.Text = "Введите PIN и включите автовход";
				}
                frm.ShowDialog();
			}
			catch(Exception ex)
			{
				LogString("ERROR: ShowTokenDialog " + ex.Message + "\n" + ex.StackTrace);
			}
			frm.Dispose();
		}
		
		/// <summary>
		/// Logs in to the node's session. It first tries a PIN stored for the token in the native
		/// layer, and falls back to a modal password dialog if that fails or throws.
		/// </summary>
		private static void ShowLoginDialog(SlotDataNode _slotData)
		{
			LoginForm frm;

			try 
			{
                // контроллер самого первого входа. 
                uint rc = 0;
                byte[] baTokenSerial = SxUtils.HexStringToByteArray(_slotData.TokenSerial);
                rc = CNGUnsafe.SxU_ChkPIN(_slotData.TokenTypeID, baTokenSerial, (uint)baTokenSerial.Length);
                if (rc == 0)
                {
                    // The native routine writes the PIN into this 31-byte buffer and its length
                    // into pinLength; only the first pinLength bytes are decoded as UTF-8.
                    Byte[] pin = new Byte[31];
                    UInt32 pinLength = 0;
                    rc = CNGUnsafe.SxU_DecPIN(_slotData.TokenTypeID, baTokenSerial, (uint)baTokenSerial.Length, pin, (uint)pin.Length, ref pinLength);
                    LogString("SxU_DecPIN :" + rc.ToString() + " pinLength: " + pinLength.ToString());
                    if (rc == 0)
                    {
                        String str = System.Text.Encoding.UTF8.GetString(pin, 0, (int)pinLength);
                        _slotData.Session.Login(Styx.Cryptoki.Common.CKU.CKU_USER, str);
                        SxHashAlgorithm hashAlg = new SxHashAlgorithm("GOST_R_34.11-94", "AllaNex Provider");
                        // On success the node keeps a hex hash of the PIN instead of the PIN
                        // itself; ShowPinDialog and ShowTokenDialog pass this hash to their forms.
                        _slotData.PIN = hashAlg.GetHashHexLE(Encoding.UTF8.GetBytes(str));
                        return;
                    }
                }
            }
			catch(Exception ex)
			{
				LogString("ERROR ShowLoginDialog AUTOLOGON: " + ex.Message + "\n" + ex.StackTrace);
			}
			// пытаемся исправить положение, ввести пароль.
			frm = new LoginForm();
			frm.lblTokenType.Text = _slotData.ModuleName;
			frm.lblTokenSerial.Text = _slotData.TokenSerial;
			frm.tbPassword.Focus();
			switch (frm.ShowDialog())
			{
                case DialogResult.OK:
                    try
                    {
                        _slotData.Session.Login(Styx.Cryptoki.Common.CKU.CKU_USER, frm.tbPassword.Text);
                        SxHashAlgorithm hashAlg = new SxHashAlgorithm("GOST_R_34.11-94", "AllaNex Provider");
                        _slotData.PIN = hashAlg.GetHashHexLE(Encoding.UTF8.GetBytes(frm.tbPassword.Text));
                        // Warns about a default PIN depending on the module name, compared
                        // case-insensitively: "12345678" for a module named ePass, "1234" for any
                        // other module.
                        if ((("12345678" == frm.tbPassword.Text) &&
                             ("EPASS" == _slotData.ModuleName.ToUpper())) ||
                            (("1234" == frm.tbPassword.Text) &&
                             ("EPASS" != _slotData.ModuleName.ToUpper())))
                        {
                            MessageBox.Show("ВНИМАНИЕ!\nИспользуется стандартный PIN. Для повышения\nуровня безопасности, рекомендуется сменить PIN.", "TorraVio", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        }
                    }
                    catch (Exception e)
                    {
                        LogString("ERROR ShowLoginDialog: " + e.Message + "\n" + e.StackTrace);
                        // A wrong PIN shows an error and then calls this method again, which also
                        // retries the stored-PIN path before prompting; each retry nests one call
                        // deeper.
                        if (e.Message == "Method C_Login returned CKR_PIN_INCORRECT")
                        {
                            if (DialogResult.OK == MessageBox.Show("Пароль неверный", "TorraVio", MessageBoxButtons.OK, MessageBoxIcon.Error))
                            {
                                ShowLoginDialog(_slotData);
                            }
                        }
                        else
                        {
                            MessageBox.Show("Ошибка входа: " + e.Message, "TorraVio", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        }
                    }
                    break;

                case DialogResult.Cancel:
                    frm.Close();
                    break;
            }
			frm.Dispose();
		}
		
		
		/// <summary>
		/// Empties the log file in the user's temp folder by opening it without append; failures
		/// are ignored.
		/// </summary>
		private static void LogReset()
		{
            try
            {
                lock (_lckLogging)
                {
                    StreamWriter sw = new StreamWriter(System.IO.Path.GetTempPath() + "TorraVio.log", false);
                    sw.Close();
                }
            }
            catch
            {
            }
        }
		
		/// <summary>
		/// Opens, appends and closes the file for every line, so no handle stays open between
		/// calls. Lines look like "yyyy/MM/dd HH:mm:ss : &lt;thread name&gt; : text", and an
		/// unnamed thread adds an empty name.
		/// </summary>
		private static void LogString(String strLog)
		{
			DateTime currentDate = DateTime.Now;
            try
            {
                lock (_lckLogging)
                {
                    StreamWriter sw = new StreamWriter(System.IO.Path.GetTempPath() + "TorraVio.log", true);
                    sw.WriteLine(currentDate.ToString("yyyy/MM/dd HH:mm:ss : ") + System.Threading.Thread.CurrentThread.Name + " : " + strLog);
                    sw.Close();
                }
            }
            catch
            {
            }
        }
		//
		// Автовход в АРМ
		//
        private void autoRegActiveX()
        {
            // Если есть один AFRL ключевой - регистрируем
            if (1 != m_slotDataList.Count)
                return;
            // Besides having exactly one slot, that token must have accepted its AFRL object and
            // hold exactly one key certificate and one remote certificate, and neither may be
            // empty.
            if (!m_slotDataList[0].m_bAFRL)
                return;
            if (1 != m_slotDataList[0].m_ListKeyRaw.Count)
                return;
            if (1 != m_slotDataList[0].m_ListCertRaw.Count)
                return;
            if ((m_slotDataList[0].m_ListKeyRaw[0].Length == 0) ||
                (m_slotDataList[0].m_ListCertRaw[0].Length == 0))
                return;

            try
            {
                X509Certificate2 signCert = new X509Certificate2(m_slotDataList[0].m_ListKeyRaw[0]);
                X509Certificate2 cryptCert = new X509Certificate2(m_slotDataList[0].m_ListCertRaw[0]);


                // Opens the key, or creates it if missing, under the current user. It stores
                // silent mode 0, encryption 1, and the serial number and thumbprint of both
                // certificates; key and value names come from resources.
                RegistryKey rk = Registry.CurrentUser.CreateSubKey(Resource.ASCLIENT_REGKEY);
                rk.SetValue(Resource.REGKEY_VALUE_SILENT, Convert.ToInt32(0), RegistryValueKind.DWord);
                rk.SetValue(Resource.REGKEY_VALUE_SIGNCERTNUM, signCert.SerialNumber);
                rk.SetValue(Resource.REGKEY_VALUE_SIGNCERTTHUMB, signCert.Thumbprint);
                rk.SetValue(Resource.REGKEY_VALUE_ENCRYPT, Convert.ToInt32(1), RegistryValueKind.DWord);
                rk.SetValue(Resource.REGKEY_VALUE_CRYPTCERTNUM, cryptCert.SerialNumber);
                rk.SetValue(Resource.REGKEY_VALUE_CRYPTCERTTHUMB, cryptCert.Thumbprint);
                rk.Close();
            }
            catch (Exception e)
            {
                LogString("ERROR autoRegActiveX : " + e.Message + "\n" + e.StackTrace);
            }
            return;
        }
		
		/// <summary>
		/// Rebuilds the whole tray menu and picks the tray icon from the current slot list. Calls
		/// from other threads are forwarded to m_uiContext, so the menu is always built on the UI
		/// thread.
		/// </summary>
		private void refreshMenuItems()
		{
            // The menu is built on the program's own thread: under Mono a menu created on a module
            // thread never opens. Post, not Send: the constructor waits on the module threads.
            if (SynchronizationContext.Current != m_uiContext)
            {
                // Post returns at once; the rebuild runs later on the UI thread and reads the slot
                // list as it is at that time.
                m_uiContext.Post(delegate { this.refreshMenuItems(); }, null);
                return;
            }
            LogString("refreshMenuItem Enter");
            try
            {
                // A new menu is built on every call and replaces the old one, so no stale tags or
                // handlers carry over.
                ContextMenuStrip mnu = new ContextMenuStrip();
                int cntLic = 0, cntNoLic = 0, cntContent = 0;
                for (int i = 0; i < m_slotDataList.Count; i++)
                {
                    ToolStripMenuItem rootItem = new ToolStripMenuItem();
                    rootItem.Text = m_slotDataList[i].ModuleName + ": " + m_slotDataList[i].TokenSerial;
                    // A token without an accepted AFRL object gets only a name line with no
                    // submenu and no click handler.
                    if (!m_slotDataList[i].m_bAFRL)
                    {
                        cntNoLic++;
                        rootItem.Image = Resource.stateNoLic;
                    }
                    else
                    {
                        cntLic++;
                        for (int j = 0; j < m_slotDataList[i].m_ListKeys.Count; j++)
                        {
                            cntContent++;
                            ToolStripMenuItem subItem = new ToolStripMenuItem();
                            // Code 0 shows the plain name; any other code is prefixed in hex, so
                            // code 5 on key "Sign" gives "00000005: Sign" with the bad-key image.
                            if (m_slotDataList[i].m_ListKeyCodes[j] == 0)
                            {
                                subItem.Text = String.Copy(m_slotDataList[i].m_ListKeys[j].ToString());
                                subItem.Image = Resource.stateKey;
                            }
                            else
                            {
                                subItem.Text = String.Copy(m_slotDataList[i].m_ListKeyCodes[j].ToString("X8") + ": " + m_slotDataList[i].m_ListKeys[j].ToString());
                                subItem.Image = Resource.stateBadKey;
                            }
                            // The "i:j" tag is what convertTag parses when the item is clicked.
                            subItem.Tag = i.ToString() + ":" + j.ToString();
                            subItem.Click += new EventHandler(ShowKeyDialog);
                            rootItem.DropDownItems.Add(subItem);
                        }
                        for (int j = 0; j < m_slotDataList[i].m_ListCerts.Count; j++)
                        {
                            cntContent++;
                            ToolStripMenuItem subItem = new ToolStripMenuItem();
                            // Certificate codes 0, 80 and 2148081669 all get the normal image; any
                            // other code is shown in hex with the bad-certificate image.
                            if ((m_slotDataList[i].m_ListCertCodes[j] == 0) ||
                                // коды 80 и 2148081669 считаются допустимыми
                                (m_slotDataList[i].m_ListCertCodes[j] == 80) ||
                                (m_slotDataList[i].m_ListCertCodes[j] == 2148081669))
                            {
                                subItem.Text = String.Copy(m_slotDataList[i].m_ListCerts[j].ToString());
                                subItem.Image = Resource.stateCert;
                            }
                            else
                            {
                                subItem.Text = String.Copy(m_slotDataList[i].m_ListCertCodes[j].ToString("X8") + ": " + m_slotDataList[i].m_ListCerts[j].ToString());
                                subItem.Image = Resource.stateBadCert;
                            }
                            subItem.Tag = i.ToString() + ":" + j.ToString();
                            subItem.Click += new EventHandler(ShowCertDialog);
                            rootItem.DropDownItems.Add(subItem);
                        }
                        // The separator appears only when the token has at least one key or
                        // certificate entry.
                        if (m_slotDataList[i].m_ListCertCodes.Count + m_slotDataList[i].m_ListKeyCodes.Count > 0)
                            rootItem.DropDownItems.Add(new ToolStripSeparator());
                        // An informational item with no click handler; it also counts as content
                        // for the icon choice.
                        if (m_slotDataList[i].m_bLCKW)
                        {
                            cntContent++;
                            ToolStripMenuItem subItem = new ToolStripMenuItem();
                            subItem.Text = String.Copy("Автодозапись разрешена");
                            rootItem.DropDownItems.Add(subItem);
                        }
                        {
                            ToolStripMenuItem subItem = new ToolStripMenuItem();
                            subItem.Text = String.Copy("Сменить PIN");
                            subItem.Tag = i.ToString();
                            subItem.Click += new EventHandler(ShowPinDialog);
                            rootItem.DropDownItems.Add(subItem);
                        }
                        rootItem.Image = Resource.stateLic;
                    }
                    // Only tokens with an accepted AFRL object open the auto-login dialog when
                    // their root item is clicked.
                    if (m_slotDataList[i].m_bAFRL)
                    {
                        rootItem.Tag = i.ToString();
                        rootItem.Click += new EventHandler(ShowTokenDialog);
                    }
                    mnu.Items.Add(rootItem);
                }
                // The separator is added only when at least one token is listed above the exit
                // item.
                if (m_slotDataList.Count != 0)
                    mnu.Items.Add(new ToolStripSeparator());
                ToolStripMenuItem Exit = new ToolStripMenuItem();
                Exit.Text = "Выход";
                Exit.Click += new EventHandler(this.CloseMenuItem_Click);
                Exit.Image = Resource.stateExit;
                mnu.Items.Add(Exit);
                m_tray.ContextMenuStrip = mnu;

                LogString("m_slotDataList.Count: " + m_slotDataList.Count.ToString());
                LogString("cntNoLic: " + cntNoLic.ToString());
                LogString("cntLic: " + cntLic.ToString());
                LogString("cntContent: " + cntContent.ToString());

                // Every token counts toward either cntLic or cntNoLic. Examples: no tokens gives
                // tknRemoved; two tokens with one accepted gives tknDiff; all accepted but no
                // keys, certificates or LCKW gives tknEmpty.
                if (m_slotDataList.Count == 0)
                {
                    m_tray.Icon = Resource.tknRemoved;
                }
                else if (cntNoLic == m_slotDataList.Count)
                {
                    m_tray.Icon = Resource.tknNoLic;
                }
                else if (cntLic != m_slotDataList.Count)
                {
                    m_tray.Icon = Resource.tknDiff;
                }
                else if (cntContent == 0)
                {
                    m_tray.Icon = Resource.tknEmpty;
                }
                else
                {
                    m_tray.Icon = Resource.tknOk;
                }
            }
            catch (Exception ex)
            {
                LogString(ex.Message);
            }
            LogString("refreshMenuItem Exit");
        }

        /// <summary>
        /// Checks every key and certificate on tokens with an accepted AFRL object and gathers all
        /// expired or soon-expiring entries into a single message box, so several tokens give one
        /// combined message.
        /// </summary>
        private void refreshWarningMessages()
        {
            String Mess = "";
            try
            {
                for (int i = 0; i < m_slotDataList.Count; i++)
                {
                    if (m_slotDataList[i].m_bAFRL)
                    {
                        for (int j = 0; j < m_slotDataList[i].m_ListKeys.Count; j++)
                        {
                            // rc 2 means under 30 days left and rc 1 means already expired; -1 and
                            // 0 add nothing to the message.
                            int rc = CheckCertKeyDate(i, j);
                            if (rc == 2)
                            {
                                Mess = Mess + " ВНИМАНИЕ: заканчивается срок действия ключевой пары!\n Токен " +
                                    m_slotDataList[i].ModuleName +
                                    ":" +
                                    m_slotDataList[i].TokenSerial +
                                    "\n ключ: " +
                                    m_slotDataList[i].m_ListKeys[j].ToString();
                            }
                            else if (rc == 1)
                            {
                                Mess = Mess + " ОШИБКА: закончился срок действия ключевой пары!\n Токен " +
                                    m_slotDataList[i].ModuleName +
                                    ":" +
                                    m_slotDataList[i].TokenSerial +
                                    "\n ключ: " +
                                    m_slotDataList[i].m_ListKeys[j].ToString();
                            }
                        }
                        for (int j = 0; j < m_slotDataList[i].m_ListCerts.Count; j++)
                        {
                            int rc = CheckCertDate(i, j);
                            if (rc == 2)
                            {
                                Mess = Mess + " ВНИМАНИЕ: заканчивается срок сертификата удаленной стороны!\n Токен " +
                                    m_slotDataList[i].ModuleName +
                                    ":" +
                                    m_slotDataList[i].TokenSerial +
                                    "\n сертификат: " +
                                    m_slotDataList[i].m_ListCerts[j].ToString();
                            }
                            else if (rc == 1)
                            {
                                Mess = Mess + " ОШИБКА: закончился срок сертификата удаленной стороны!\n Токен " +
                                    m_slotDataList[i].ModuleName +
                                    ":" +
                                    m_slotDataList[i].TokenSerial +
                                    "\n сертификат: " +
                                    m_slotDataList[i].m_ListCerts[j].ToString();
                            }
                        }
                    }
                }
                // Nothing is shown when no entry qualifies, so a clean check stays silent.
                if (Mess != "")
                {
                    LogString(Mess);
                    MessageBox.Show(Mess, "TorraVio", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            }
            catch (Exception e)
            {
                LogString(e.Message + "\n" + e.StackTrace);
            }
        }

        /// <summary>
        /// Handles an IPC write request. It decodes the certificate, builds a 32-byte label,
        /// converts the key pair into a blob, encrypts the blob for the chosen token, and stores it
        /// there as a data object. It returns 0 or the first non-zero code met.
        /// </summary>
        private uint WriteKeyPair(bool bIsLocalMachine, uint dwProvType, uint dwKeySpec, string szContName, string szProvName, string szCertB64)
        {
            int indSlot = 0;
            uint rc = 0;
            byte[] baCert;

            int dwLocalMachine = 0;
            uint outLength = 0;
            byte[] outData;

            byte[] baTokenSerial;
            byte[] lpDispName;

            uint lengthDispName = 0;
            byte[] baDispName;
            int i_lpDispName;
            byte[] lpbuf;
            List<Styx.Cryptoki.ObjectAttribute> createTemplate;

            LogString("Call WriteKeyPair(" + 
                bIsLocalMachine.ToString() + ", " + 
                dwProvType.ToString() + ", " +
                dwKeySpec.ToString() + ", " +
                szContName + ", " +
                szProvName + ", " +
                "...)");

            try
            {
                baCert = System.Convert.FromBase64String(szCertB64);
            }
            catch (Exception e)
            {
                LogString("WriteKeyPair unable decode base64 certificate. ERROR : " + e.Message);
                // A certificate that fails Base64 decoding gets this fixed code, and nothing is
                // sent to the native layer.
                return 0x80090027;
            }
            // First call with a null buffer only asks for the size; the second call fills a buffer
            // of exactly that size.
            rc = CNGUnsafe.SxU_GetCerDispName(baCert, (uint)baCert.Length, null, ref lengthDispName);
            if (rc != 0)
            {
                LogString("WriteKeyPair SxU_GetCerDispName length ERROR : " + rc.ToString("X8"));
                return rc;
            }
            baDispName = new byte[(int)lengthDispName];
            rc = CNGUnsafe.SxU_GetCerDispName(baCert, (uint)baCert.Length, baDispName, ref lengthDispName);
            if (rc != 0)
            {
                LogString("WriteKeyPair SxU_GetCerDispName ERROR : " + rc.ToString("X8"));
                return rc;
            }
            // The label is "E", then "L" or "C" for machine or user, then "K", then up to 28 bytes
            // of the display name, padded with zeros to 32 bytes. A user-level name "Test" gives
            // "ECKTest" plus 25 zero bytes.
            lpDispName = new byte[32];
            i_lpDispName = 0;
            for (; i_lpDispName < 32; i_lpDispName++)
                lpDispName[i_lpDispName] = 0;
            lpDispName[0] = (byte)'E';
            if (bIsLocalMachine) 
                lpDispName[1] = (byte)'L';
            else
                lpDispName[1] = (byte)'C';
            lpDispName[2] = (byte)'K';
            i_lpDispName = 0;
            for (; i_lpDispName < baDispName.Length; i_lpDispName++)
            {
                // Stops at 28 bytes, so at most 31 of the 32 bytes are used and at least one zero
                // byte always ends the label.
                if (28 == i_lpDispName)
                    break;
                lpDispName[3 + i_lpDispName] = baDispName[i_lpDispName];
            }
            // Also checked after the certificate work above, so an invalid certificate is reported
            // before a missing token.
            if (m_slotDataList.Count == 0)
            {
                LogString("WriteKeyPair ERROR : NO TOKEN");
                return 0x80090011;
            }
            indSlot = 0;
            // The first token whose LCKW object was accepted receives the write; any other tokens
            // are ignored.
            for (; indSlot < m_slotDataList.Count; indSlot++)
            {
                if (m_slotDataList[indSlot].m_bLCKW)
                    break;
            }
            if (indSlot == m_slotDataList.Count)
            {
                LogString("WriteKeyPair ERROR : NO TOKEN TO WRITE");
                return 0x80090011;
            }

            if (bIsLocalMachine)
                dwLocalMachine = 1;
            // Size query for the converted blob, in the same two-call pattern as the display-name
            // calls.
            rc = CNGUnsafe.SxU_CerPairToStyxPfx(baCert, (uint)baCert.Length, szContName, szProvName, dwProvType, dwKeySpec, dwLocalMachine, null, 0, ref outLength);
            if (rc != 0)
            {
                LogString("WriteKeyPair SxU_CerPairToStyxPfx size ERROR : " + rc.ToString("X8"));
                return rc;
            }
            outData = new byte[(int)outLength];
            rc = CNGUnsafe.SxU_CerPairToStyxPfx(baCert, (uint)baCert.Length, szContName, szProvName, dwProvType, dwKeySpec, dwLocalMachine, outData, (uint)outData.Length, ref outLength);
            if (rc != 0)
            {
                LogString("WriteKeyPair SxU_CerPairToStyxPfx ERROR : " + rc.ToString("X8"));
                return rc;
            }
            baTokenSerial = SxUtils.HexStringToByteArray(m_slotDataList[indSlot].TokenSerial);
            lpbuf = new byte[(int)outLength];
            // The encrypted output is given a buffer of the same length as the input blob.
            rc = CNGUnsafe.SxU_MemBufToTokenEncMem(m_slotDataList[indSlot].TokenTypeID, baTokenSerial, (uint)baTokenSerial.Length, outData, lpbuf, outLength, dwLocalMachine);
            if (rc != 0)
            {
                LogString("WriteKeyPair SxU_MemBufToTokenEncMem ERROR : " + rc.ToString("X8"));
                return rc;
            }
            // Creates a private token object that cannot be modified. Its ECK or ELK label prefix
            // is what InsertTokenObjects looks for when the token is scanned.
            createTemplate = new List<Styx.Cryptoki.ObjectAttribute>();
            createTemplate.Add(new Styx.Cryptoki.ObjectAttribute(Styx.Cryptoki.Common.CKA.CKA_CLASS, Styx.Cryptoki.Common.CKO.CKO_DATA));
            createTemplate.Add(new Styx.Cryptoki.ObjectAttribute(Styx.Cryptoki.Common.CKA.CKA_TOKEN, true));
            createTemplate.Add(new Styx.Cryptoki.ObjectAttribute(Styx.Cryptoki.Common.CKA.CKA_PRIVATE, true));
            createTemplate.Add(new Styx.Cryptoki.ObjectAttribute(Styx.Cryptoki.Common.CKA.CKA_MODIFIABLE, false));
            // The whole 32-byte array is decoded, so the label string ends with the NUL characters
            // from the padding.
            createTemplate.Add(new Styx.Cryptoki.ObjectAttribute(Styx.Cryptoki.Common.CKA.CKA_LABEL, System.Text.Encoding.UTF8.GetString(lpDispName)));
            createTemplate.Add(new Styx.Cryptoki.ObjectAttribute(Styx.Cryptoki.Common.CKA.CKA_VALUE, lpbuf));
            // An exception from CreateObject is not caught here and goes back to the caller of the
            // event. The new key is listed only after the token is removed and scanned again,
            // because m_bInsertComplete stays set.
            m_slotDataList[indSlot].Session.CreateObject(createTemplate);
            LogString("WriteKeyPair " + m_slotDataList[indSlot].TokenSerial + " '" + System.Text.Encoding.UTF8.GetString(lpDispName) + "' : SUCCESS");
            return 0;
        }
    }
}
