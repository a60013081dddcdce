/*
 * Keeps a local SQLite item database, or forwards calls to a remote shared one over WCF, and
 * maintains in-memory collection-progress counters for the window. In local mode, callers' add and
 * delete requests go into a queue. A background worker drains that queue about once a second,
 * applies suit and item changes in one batch, and pushes each changed item's collection path onto
 * a calculation queue. A second background thread pops paths from that queue, recounts matching
 * items in the database, and sends count/total pairs to the window through a delegate. The threads
 * share a static lock for database access, the ItemCollection lock, and a reset event that the
 * worker and FilterItems use to pause recounting while they run.
 */
using D2Data;
using Microsoft.EntityFrameworkCore;
using Serialize.Linq.Extensions;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Media;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.ServiceModel.Discovery;
using System.ServiceModel.Web;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Xml.Linq;
using TQVaultData;

namespace miderix
{
	public class DBHelper
	{
		private MainWindow _window = null;
		private Thread _threadDBHelper = null;
		private NLog.Logger _logger = null;
		private Thread _threadRedrawCollection = null;
		/// <summary>
		/// Set means the recount thread runs freely. Reset means recounting is paused, and each of
		/// that thread's waits then lasts the full one-second timeout.
		/// </summary>
		private ManualResetEvent _threadRedrawCollectionWaitEvent = new ManualResetEvent(false);
		/// <summary>
		/// Maps type, then class, then item, to named values. [type][""][""] is the type-wide
		/// aggregate, [type][class][""] is a class aggregate, and [type][class][item] is a single
		/// entry. "Count" and "Total" hold boxed ints, and a Count of -1 means not yet computed.
		/// "Counted" keeps the last computed count, and "Blueprint" holds a string.
		/// </summary>
		public Dictionary<string, Dictionary<string, Dictionary<string, Dictionary<string, object>>>> ItemCollection = new Dictionary<string, Dictionary<string, Dictionary<string, Dictionary<string, object>>>>();
		/// <summary>
		/// Keyed by blueprint id. Each entry holds rarity, classId, itemId and Found ("1" or "0")
		/// as strings. Entries resolved from the game database also hold Lvl.
		/// </summary>
		public Dictionary<string, Dictionary<string, string>> FormulasCollection1 = new Dictionary<string, Dictionary<string, string>>();
		/// <summary>
		/// Collects the root elements of every collection file plus the generated SETS group. Only
		/// PrepareCollections reads it.
		/// </summary>
		private XDocument CollectionXML = XDocument.Parse(@"<?xml version=""1.0"" encoding=""utf-8""?><Root></Root>");
		/// <summary>
		/// Each entry is {type, class, item}. New entries go to the front and the recount thread
		/// takes from the front, so the newest requests are handled first.
		/// </summary>
		private LinkedList<string[]> _calcQueue = new LinkedList<string[]>();
		private DelegateUpdateCountLabel _delegateUpdateCountLabel = null;
		private DelegateAddLogRow _delegateAddLogRow = null;
		private UIElement _waitingUIElement = null;
		/// <summary>
		/// When false, the per-suit and per-item added, deleted and updated messages are
		/// suppressed. Error lines, "not in the DB anymore" item lines and the batch summary are
		/// still written.
		/// </summary>
		public bool ShowLog { get; set; } = true;

		/// <summary>
		/// Stays null in remote mode. Every local access to it is made while holding locker.
		/// </summary>
		private DBModel.NTQVContext _DB { get; set; }

		/// <summary>
		/// Posted to the UI thread after each batch that changes suits, whether the save succeeded
		/// or failed.
		/// </summary>
		DelegateUnblockUIElementAfterDBHelperDone _waitingCallback = null;
		public DBHelper(NLog.Logger logger, MainWindow window, string gameName, string dbFile)
		{
			_window = window;
			_logger = logger;
			_logger.Debug("DBHelper->() STARTED: dbFile=" + dbFile);
			this._gameName = gameName;
			this._DBFile = dbFile;
			_log = _window.lbLOG;
			_logError = _window.lbLOGError;
			_tbCount = _window.tbDBTotalItemsCount;
			_collectionTabControl = _window.CollectionTabControl;
			_collectionWaitButton = _window.lbiCollectionWaitButton;
			_collectionCalcQueueCount = _window.lCollectionCalcQueueCount;
			_collectionCalcQueueSpeed = _window.lCollectionCalcQueueSpeed;
			_delegateUpdateCountLabel = _window.UpdateCountLabel;
			_delegateAddLogRow = new DelegateAddLogRow(_window.AddLogRowFunc);
			// Both radio buttons are read only once here. Later changes to enhancement mode arrive
			// through ToggleClearEchancementsMode.
			_clearEnhancements = _window.rbutClearEnhancementsOn.IsChecked == true ? true : false;
			_autostartCollectionsCalc = _window.rbutCollectionsAutoCalcOn.IsChecked == true ? true : false;
			try
			{
				// Must run before the worker thread starts, because that thread reads _DB and the
				// remote flag.
				ChangeDB(_DBFile);
				if (_sharedDBEnabled)
					StartWCFService();
				_threadDBHelper = new Thread(DBHelperFunc);
				_threadDBHelper.Name = "DBHelperThread";
				_threadDBHelper.Start();
				
				_logger.Debug("DBHelper->() mainTHREAD STARTED");
				
				// Runs before the recount thread starts, so ItemCollection is fully built before
				// that thread reads it.
				PrepareCollections();

				_threadRedrawCollection = new Thread(RedrawCollectionFunc);
				_threadRedrawCollection.Name = "RedrawCollectionThread";
				_threadRedrawCollection.IsBackground = true;
				_threadRedrawCollection.Priority = ThreadPriority.BelowNormal;
				// RedrawCollectionFunc takes element 0 as the queue-count label and element 1 as
				// the speed label, so this order matters.
				_threadRedrawCollection.Start(new List<UIElement>
					{
						_collectionCalcQueueCount, _collectionCalcQueueSpeed
					});
				_logger.Debug("DBHelper->() redrawTHREAD STARTED");
				// This branch only writes log lines. PrepareCollections is what uses the autostart
				// flag, to queue every entry.
				if(_autostartCollectionsCalc)
				{
					_logger.Debug("DBHelper._autostartCollectionsCalc is ON");
					_logger.Debug("DBHelper._autostartCollectionsCalc is DISABLED in ver.1.0.8.190912");
				}
			}
			finally
			{
			}
			_logger.Debug("DBHelper->() FINISHED");
		}
		public void ChangeDB(string path2DB)
		{
			_DBFile = path2DB;
			IsRemoteDB = _DBFile.StartsWith("http://");
			if (!IsRemoteDB)
			{
				_DBFile = _DBFile.Replace("'", "'");
				var optionsBuilder = new DbContextOptionsBuilder<DBModel.NTQVContext>();
				// Builds the EF Core SQLite connection string from the file path.
				optionsBuilder.UseSqlite("Data Source =" + _DBFile);
				_DB = new DBModel.NTQVContext(optionsBuilder.Options);
			}
			// Clears the stop flag so the RDBClient getter can build a client again after Stop.
			f_StopRequest = false;
		}
		public void ToggleClearEchancementsMode(bool activate)
		{
			// Takes effect from the next batch the worker applies.
			_clearEnhancements = activate;
		}
		public void SetWaitingUIElement(DelegateUnblockUIElementAfterDBHelperDone callback)
		{
			_waitingCallback = callback;
		}
		public string DBFileName { get { return _DBFile; } }
		/// <summary>
		/// In local mode this queues an add (action 1) for DBHelperFunc to apply on its next pass;
		/// in remote mode it calls the service immediately. The worker holds the queue lock for the
		/// whole batch, so this call can wait until a running batch ends.
		/// </summary>
		public void AddItem(DBModel.TItem item)
		{
			if (!IsRemoteDB)
			{
				lock (_queue)
				{
					_queue.Enqueue(new NTQVQueueItem(item, 1));
				}
			}
			else
				RDBClient.AddItem(item);
		}
		/// <summary>
		/// Suit adds are deduplicated by name in the worker. An existing name gets its Items
		/// replaced rather than a second row.
		/// </summary>
		public void AddItem(DBModel.TSuit suit)
		{
			if (!IsRemoteDB)
			{
				lock (_queue)
				{
					_queue.Enqueue(new NTQVQueueItem(suit, 1));
				}
			}
			else
				RDBClient.AddItem(suit);
		}
		/// <summary>
		/// Queues a delete (action -1). The worker finds the stored row by thirteen identity
		/// fields, not by Id.
		/// </summary>
		public void DeleteItem(DBModel.TItem item)
		{
			if (!IsRemoteDB)
			{
				lock (_queue)
				{
					_queue.Enqueue(new NTQVQueueItem(item, -1));
				}
			}
			else
				RDBClient.DeleteItem(item);
		}
		/// <summary>
		/// Suit deletes are deduplicated by name and then looked up by the Id of the first queued
		/// entry.
		/// </summary>
		public void DeleteItem(DBModel.TSuit suit)
		{
			if (!IsRemoteDB)
			{
				lock (_queue)
				{
					_queue.Enqueue(new NTQVQueueItem(suit, -1));
				}
			}
			else
				RDBClient.DeleteItem(suit);
		}
		/// <summary>
		/// The predicate is a delegate, so Where runs in memory over the whole table. Remote mode
		/// returns null.
		/// </summary>
		public List<DBModel.TItem> Items(Func<DBModel.TItem, bool> predicate = null)
		{
			if (!IsRemoteDB)
				lock (locker)
				{
					return (predicate == null) ? _DB.TItems.ToList() : _DB.TItems.Where(predicate).ToList();
				}
			else
				return null;
		}
		public int ItemsCount()
		{
			if (!IsRemoteDB)
				lock (locker)
				{
					return _DB.TItems.Count();
				}
			else
				return RDBClient.ItemsCount();
		}

		/// <summary>
		/// With group set, this counts distinct BaseItemId values (AugmentId in Diablo 2 mode)
		/// instead of copies. For example, three copies of one base item plus one of another give 2
		/// grouped and 4 ungrouped. Remote mode returns -1.
		/// </summary>
		public int ItemsCount(bool group = false, Func<DBModel.TItem, bool> predicate = null)
		{
			IEnumerable<DBModel.TItem> items = null;
			int ret;
			if (!IsRemoteDB)
			{
				lock (locker)
				{
					items = (predicate != null) ? _DB.TItems.Where(predicate) : _DB.TItems;
				}
				if (group)
				{
					if (!TQData.IsDiablo2)
						ret = items.GroupBy(i => i.BaseItemId).Distinct().Count();
					else
						ret = items.GroupBy(i => i.AugmentId).Distinct().Count();
				}
				else
					ret = items.Count();
			}
			else
			{
				ret = -1;
			}

			return ret;
		}
		/// <summary>
		/// Takes an expression tree so EF can turn the filter into the database query. Remote mode
		/// serializes the expression with Serialize.Linq and calls ItemsCountExWcf on the service.
		/// </summary>
		public int ItemsCountEx(bool group = false, System.Linq.Expressions.Expression<Func<DBModel.TItem, bool>> predicateEx = null)
		{
			IEnumerable<DBModel.TItem> items = null;
			int ret;
			if (!IsRemoteDB)
				lock (locker)
				{
					items = (predicateEx != null) ? _DB.TItems.Where(predicateEx) : _DB.TItems;
					if (group)
					{
						if (!TQData.IsDiablo2)
							ret = items.GroupBy(i => i.BaseItemId).Distinct().Count();
						else
							ret = items.GroupBy(i => i.AugmentId).Distinct().Count();
					}
					else
						ret = items.Count();
				}
			else
			{
				ret = RDBClient.ItemsCountExWcf(group, predicateEx.ToExpressionNode());
			}

			return ret;
		}
		/// <summary>
		/// Service-side counterpart of ItemsCountEx. It rebuilds the lambda from the serialized
		/// node, compiles it and filters in memory. A null node counts every item, and grouping is
		/// by BaseItemId.
		/// </summary>
		public int ItemsCountExWcf(bool group = false, Serialize.Linq.Nodes.ExpressionNode expression = null)
		{
			IEnumerable<DBModel.TItem> items = null;
			lock (locker)
			{
				if (expression == null)
					items = _DB.TItems;
				else
				{
					Func<DBModel.TItem, bool> predicate = expression.ToExpression<Func<DBModel.TItem, bool>>().Compile();
					items = _DB.TItems.Where(predicate);
				}

				if (group)
					return items.GroupBy(i => i.BaseItemId).Distinct().Count();
				else
					return items.Count();
			}
		}
		/// <summary>
		/// Counts items matching a text predicate parsed by System.Linq.Dynamic.Core, with one
		/// parameter named "item", for example "item.ReqLvl &gt;= 50". A null or empty text counts
		/// every item.
		/// </summary>
		public int ItemsCountExStr(string expression)
		{
			IEnumerable<DBModel.TItem> items = null;
			lock (locker)
			{
				if (String.IsNullOrEmpty(expression))
					items = _DB.TItems;
				else
				{
					var param = System.Linq.Expressions.Expression.Parameter(typeof(DBModel.TItem), "item");
					var exbody = System.Linq.Dynamic.Core.DynamicExpressionParser.ParseLambda(new[] { param }, null, expression);
					// The parsed lambda passes through Serialize.Linq's node form and back before
					// compiling, the same path ItemsCountExWcf takes.
					var predicateEx = exbody.ToExpressionNode();
					Func<DBModel.TItem, bool> predicate = predicateEx.ToExpression<Func<DBModel.TItem, bool>>().Compile();
					items = _DB.TItems.Where(predicate);
				}
				return items.Count();
			}
		}
		public List<DBModel.TItem> FilterItems(string itemName, Dictionary<string, string> filterBonuses, List<string> filterBonusesMinus, int attrFilterType,
			NTQVIRequirements reqs, string setName, string types, string rarities)
		{
			if (!IsRemoteDB)
			{
				_logger.Debug("DBHelper->FilterItems() STARTED (LOCAL DB): itemName=" + itemName);
				// Recounting is paused for the whole local search, and it is resumed at the end
				// whatever its earlier state was.
				TogglePauseRedrawThread(true);
				_window.Dispatcher.BeginInvoke(new Action(() =>
					_delegateAddLogRow(_log, -1, "DBH: FilterItems AQUIERED.", true)));
                List<DBModel.TItem> result = new List<DBModel.TItem>();
				List<DBModel.TBonus> bonuses = null;
				List<DBModel.TItem> items = null;
				List<DBModel.TBonus> bonuses2 = null;
				List<DBModel.TItem> itemsToReturn = new List<DBModel.TItem>();
				List<DBModel.TCharacter> dsCharacter = null;
				List<DBModel.TItem> dsItemRes = null;
				lock (locker)
				{
					// Both tables are copied while holding locker. The rest of the search runs on
					// these lists outside the lock.
					items = _DB.TItems.ToList();
					bonuses = _DB.TBonuses.ToList();
				}
				// Type 2 gathers the matches for every key into this list, so its result is the
				// union.
				if (attrFilterType == 2)
					bonuses2 = new List<DBModel.TBonus>();
				// With no bonus filter, every item passes this stage.
				if (filterBonuses.Count > 0)
				{
					bool first = true;
					foreach (var filterBonus in filterBonuses)
					{
						if (attrFilterType == 0)  //Condition: Bonus EXISTS IN item.Bonuses list
						{
							// The first key picks items from the bonus table. Each later key
							// narrows that set by checking the item's own Bonuses, so the result
							// is an intersection.
							if (first)
							{
								bonuses = bonuses.Where(i =>
                                        (i.Name.ToUpperInvariant() == filterBonus.Key.ToUpperInvariant())
                                    ).ToList();
								first = false;
								itemsToReturn = bonuses.Select(i => i.Item).Distinct().ToList();
								// Clearing here keeps the grouping step after the loop from adding
								// items again for types 0 and 1.
								bonuses.Clear();
							}
							else
							{
								itemsToReturn = itemsToReturn.Where(i =>
									i.Bonuses.Where(b =>
										(b.Name.ToUpperInvariant() == filterBonus.Key.ToUpperInvariant())
                                        ).Any()
                                ).ToList();
							}
						}
						else if (attrFilterType == 1)   //Condition: Bonus EXISTS IN item.Bonuses list AND Bonus.Value >= filterBonuses[bonusname]
						{
							double valueAttr = 0;
							// The threshold accepts a comma or a dot as decimal separator, so
							// "12,5" becomes 12.5. Text that does not parse leaves 0, which turns
							// the value test off.
							double.TryParse(filterBonus.Value.Replace(",", "."), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out valueAttr);

							double value2Check = 0;
							if (first)
							{
								// Keys are compared with the bonus Name followed by its Var. A
								// bonus whose value text does not parse counts as 99999 and passes
								// any threshold. With a threshold of 12.5, "15" passes and "10"
								// fails.
								if (valueAttr > 0)
									bonuses = bonuses.Where(i =>
										(i.Name.ToUpperInvariant() + (i.Var!=null ? i.Var.ToUpperInvariant() : "") == filterBonus.Key.ToUpperInvariant()) &&
										((Double.TryParse(i.Value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out value2Check)?value2Check:99999) >= valueAttr)
                                        ).ToList();
								else
									bonuses = bonuses.Where(i =>
										(i.Name.ToUpperInvariant() + (i.Var != null ? i.Var.ToUpperInvariant() : "") == filterBonus.Key.ToUpperInvariant())
                                    ).ToList();
                                first = false;
								itemsToReturn = bonuses.Select(i => i.Item).Distinct().ToList();
								bonuses.Clear();
							}
							else
							{
								if (valueAttr > 0)
									itemsToReturn = itemsToReturn.Where(i =>
									   i.Bonuses.Where(b =>
										   (b.Name.ToUpperInvariant() + (b.Var != null ? b.Var.ToUpperInvariant() : "") == filterBonus.Key.ToUpperInvariant() &&
										   ((Double.TryParse(b.Value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out value2Check)?value2Check:99999) >= valueAttr))
									   ).Any()
                                   ).ToList();
								else
									itemsToReturn = itemsToReturn.Where(i =>
										i.Bonuses.Where(b =>
											(b.Name.ToUpperInvariant() + (b.Var != null ? b.Var.ToUpperInvariant() : "") == filterBonus.Key.ToUpperInvariant())
                                        ).Any()
                                    ).ToList();
							}
						}
						else if (attrFilterType == 2) //Condition: Item HAS ANY bonus from filterBonuses list
						{
							bonuses2.AddRange(bonuses.Where(i =>
								(i.Name.ToUpperInvariant() == filterBonus.Key.ToUpperInvariant())
                            ).ToList());
						}
                    }
					if (attrFilterType == 2)
						bonuses = bonuses2;
					// Adds one item per ItemId from the remaining bonus rows. For types 0 and 1
					// the list is already empty, and for type 2 this builds the union. For any
					// other type value, every item that has at least one bonus row is added.
					var grp = bonuses.GroupBy(it => it.ItemId);
					foreach (var g in grp)
					{
						foreach (var b in g)
						{
							itemsToReturn.Add(b.Item);
							break;
						}
					}
				}
				else
					itemsToReturn = items;
				// Case-insensitive substring match, so an empty name keeps every item.
				itemsToReturn = itemsToReturn.Where(i => i.Name.ToUpperInvariant().Contains(itemName.ToUpperInvariant())).ToList();
				// A zero STR, DEX or INT requirement means no cap (9999). STR 0 lets through an
				// item needing 300, while STR 250 rejects it. Both level bounds are inclusive.
				int istr = reqs.STR == 0 ? 9999 : reqs.STR;
				int idex = reqs.DEX == 0 ? 9999 : reqs.DEX;
				int iint = reqs.INT == 0 ? 9999 : reqs.INT;
				itemsToReturn = itemsToReturn.Where(a => a.ReqLvl >= reqs.LevelMin && a.ReqLvl <= reqs.LevelMax && a.ReqStr <= istr && a.ReqDex <= idex && a.ReqInt <= iint).ToList();
				// Backslashes become forward slashes before the case-insensitive comparison with
				// item.SetName. An empty set name skips the check.
				setName = setName.Replace("\\", "/");
				foreach (var item in itemsToReturn)
				{
					// An item is dropped if any of its bonuses is named in the minus list. An item
					// whose Bonuses is null is kept.
					if (filterBonusesMinus != null)
					{
						bool bonusfound = false;
						foreach (var bonusminus in filterBonusesMinus)
						{
							if (item.Bonuses == null)
								break;
							bool exist = item.Bonuses.Where(i =>
								(i.Name.ToUpperInvariant() == bonusminus.ToUpperInvariant())
                                ).Any();
							if (exist)
							{
								bonusfound = true;
								break;
							}
						}
						if (bonusfound)
							continue;
					}
					if (setName != "" && setName.ToUpperInvariant() != item.SetName.ToUpperInvariant())
						continue;
					// types and rarities are comma-terminated lists matched by substring. For
					// example, types "ITEMARTIFACT," keeps an item whose Type is "ItemArtifact",
					// and an empty string means no restriction.
					if (types != "" && !types.ToUpperInvariant().Contains(item.Type.ToUpperInvariant() + ","))
						continue;
					if (rarities != "" && !rarities.ToUpperInvariant().Contains(item.Rarity.ToUpperInvariant() + ","))
						continue;
					result.Add(item);
				}
				result.Sort(new CompTItems<DBModel.TItem>());
				_window.Dispatcher.BeginInvoke(new Action(() =>
					_delegateAddLogRow(_log, 0, "DBH: FilterItems Execute. Found ["+ result.Count.ToString() + "] items", true)));
				TogglePauseRedrawThread(false);

				_logger.Debug("DBHelper->FilterItems() FINISHED (LOCAL DB): itemName=" + itemName);
				return result;
			}
			else
			{
				_logger.Debug("DBHelper->FilterItems() STARTED (REMOTE DB): itemName=" + itemName);
				// The remote call passes every filter except attrFilterType.
				List<DBModel.TItem> items = RDBClient.FilterItems(itemName, filterBonuses, filterBonusesMinus, reqs, setName, types, rarities).ToList();
				_window.Dispatcher.BeginInvoke(new Action(() =>
					_delegateAddLogRow(_log, 0, "DBH:Remote: remote FilterItems response recieved.", true)));
				_logger.Debug("DBHelper->FilterItems() FINISHED (REMOTE DB): itemName=" + itemName);
				return items;
			}
		}


		public string FilterItemsToJSON(string itemName, Dictionary<string, string> filterBonuses, List<string> filterBonusesMinus, int attrFilterType,
			NTQVIRequirements reqs, string setName, string types, string rarities)
		{
			var ser = new System.Web.Script.Serialization.JavaScriptSerializer();
			// Only the first match is serialized. First throws InvalidOperationException when
			// nothing matches.
			var json = ser.Serialize(FilterItems(itemName, filterBonuses, filterBonusesMinus, attrFilterType, reqs, setName, types, rarities).First());
			_window.Dispatcher.BeginInvoke(new Action(() =>
				_delegateAddLogRow(_log, 0, json, true)));
			return json;
		}

		/// <summary>
		/// Used as the prefix of collection file names, for the sets filter file, in the service
		/// path, and to resolve collection paths.
		/// </summary>
		public string _gameName = null;
		private void DBHelperFunc()
		{
			Console.WriteLine(">>>>>>>>>>>> DBHelperFunc start >>>>>>>>");
			// Polls about once a second until Stop sets f_StopRequest.
			while (!f_StopRequest)
			{
				// Takes locker before _queue and holds both for the whole batch. This keeps
				// database readers and the recount thread's queries out, and makes AddItem and
				// DeleteItem wait until the batch ends.
				lock (locker)
				{
					lock (_queue)
					{
						if (_queue.Count > 0)
						{
							_logger.Debug("DBHelper->DBHelperFunc() QUEUE.LENGTH=" + _queue.Count);

							// If the event is already reset, WaitOne times out after one second
							// and returns false, recording that recounting was paused elsewhere.
							// In that case the worker leaves it paused at the end.
							bool redrawWasPaused = !_threadRedrawCollectionWaitEvent.WaitOne(1000);
							
							TogglePauseRedrawThread(true);

							List<DBModel.TItem> deldbitem = new List<DBModel.TItem>();
							List<DBModel.TItem> adddbitem = new List<DBModel.TItem>();
							List<DBModel.TSuit> deldbsuit = new List<DBModel.TSuit>();
							List<DBModel.TSuit> adddbsuit = new List<DBModel.TSuit>();
							// Drains everything queued so far. Entries with neither item nor suit,
							// or with an action other than 1 or -1, are dropped.
							while (_queue.Count > 0)
							{
								var item = _queue.Dequeue();
								if (item.item != null && item.action == 1)
									adddbitem.Add(item.item);
								else if (item.item != null && item.action == -1)
									deldbitem.Add(item.item);
								else if (item.suit != null && item.action == 1)
									adddbsuit.Add(item.suit);
								else if (item.suit != null && item.action == -1)
									deldbsuit.Add(item.suit);
							}

							int deletedSuitsCount = 0;
							var deldbsuit1 = deldbsuit.GroupBy(i => new { i.Name }).Select(group => group.First()).ToList();
							foreach (var dbsuit in deldbsuit1)
							{
								DBModel.TSuit dbs2del = _DB.TSuits.FirstOrDefault(i => i.Id == dbsuit.Id);
								if (dbs2del != null)
								{
									if (ShowLog)
										_window.Dispatcher.BeginInvoke(new Action(() =>
											_delegateAddLogRow(_log, -1, "DBH: the SUIT [" + dbs2del.Name + "] WAS DELETED from the DB.", true)));
									_DB.TSuits.Remove(dbs2del);
									deletedSuitsCount++;
								}
								else
								{
									if (ShowLog)
										_window.Dispatcher.BeginInvoke(new Action(() =>
											_delegateAddLogRow(_log, -99, "DBH: the DB HAS BEEN CHANGED: the SUIT [" + dbsuit.Name + "] is not in the DB anymore.", true)));
								}
							}

							int addedSuits = 0;
							// Suit adds are keyed by name. A new name inserts the suit, an
							// existing one has its Items replaced, and both count as changes.
							var adddbsuit1 = adddbsuit.GroupBy(i => new { i.Name }).Select(group => group.First()).ToList();
							foreach (var dbs in adddbsuit1)
							{
								var dbsuitfound = _DB.TSuits.FirstOrDefault(i => i.Name == dbs.Name);
								if (dbsuitfound == null)
								{
									if (ShowLog)
										_window.Dispatcher.BeginInvoke(new Action(() =>
											_delegateAddLogRow(_log, 1, "DBH: the SUIT [" + dbs.Name + "] WAS ADDED to the DB.", true)));
									_DB.TSuits.Add(dbs);
									addedSuits++;
								}
								else
								{
									if (ShowLog)
										_window.Dispatcher.BeginInvoke(new Action(() =>
											_delegateAddLogRow(_log, 1, "DBH: the SUIT [" + dbs.Name + "] WAS UPDATED.", true)));
									dbsuitfound.Items = dbs.Items;
									addedSuits++;
								}
							}
							// All suit changes are saved at once. A failure is written to the
							// error log, and the waiting callback still runs.
							if ((addedSuits > 0) || (deletedSuitsCount > 0))
							{
								try
								{
									_DB.SaveChanges();
								}
								catch (Exception ex)
								{
									_window.Dispatcher.BeginInvoke(new Action(() =>
											_delegateAddLogRow(_logError, -1, "DBH ERROR: {0}", true, ex)));
								}
								finally
								{
									if (_waitingCallback != null)
									{
										_window.Dispatcher.BeginInvoke(new Action(() =>
											_waitingCallback()));
									}
								}
							}
							int deletedItemsCount = 0;
							// Items are identified by these thirteen fields rather than the
							// database Id, so repeats within one batch collapse to the first.
							var deldbitem1 = deldbitem.GroupBy(
															i => new
																{
																	i.BaseItemId
																	, i.Seed
																	, i.PrefixId
																	, i.SuffixId
																	, i.RelicId
																	, i.RelicBonusId
																	, i.RelicSeed
																	, i.Var1
																	, i.AugmentId
																	, i.AugmentSeed
																	, i.ModifierId
																	, i.TransmuteId
																	, i.Unknown
																}
															)
														.Select(group => group.First()).ToList();

							foreach (var dbi in deldbitem1)
							{
								DBModel.TItem dbi2del = _DB.TItems.Where(i =>
										(i.Seed == dbi.Seed &&
											i.BaseItemId == dbi.BaseItemId
											&& i.PrefixId == dbi.PrefixId
											&& i.SuffixId == dbi.SuffixId
											&& i.RelicId == dbi.RelicId
											&& i.RelicBonusId == dbi.RelicBonusId
											&& i.RelicSeed == dbi.RelicSeed
											&& i.Var1 == dbi.Var1
											&& i.AugmentId == dbi.AugmentId
											&& i.AugmentSeed == dbi.AugmentSeed
											&& i.ModifierId == dbi.ModifierId
											&& i.TransmuteId == dbi.TransmuteId
											&& i.Unknown == dbi.Unknown
										)
									).FirstOrDefault();
								if (dbi2del != null)
								{
									string iName = dbi2del.Name;
									string iSeed = dbi2del.Seed.ToString();
									if (ShowLog)
									{
										_window.Dispatcher.BeginInvoke(new Action(() =>
											_delegateAddLogRow(_log, -1, "DBH: [{0}{1}][{2}] DELETED from DB.", true,
												Item.GetColor2Rarity(dbi2del.Rarity, dbi2del.Var1 > 0),
													iName, iSeed))
												);
									}
									// The item's bonus rows are removed along with the item.
									foreach (DBModel.TBonus bonus2del in _DB.TBonuses.Where(b => b.ItemId == dbi2del.Id))
										_DB.TBonuses.Remove(bonus2del);
									_DB.TItems.Remove(dbi2del);
									// Queues the deleted item's collection paths so their counts
									// are recomputed.
									PushCalcQueue(dbi2del);
									deletedItemsCount++;
								}
								else
								{
									// This line is written even when ShowLog is off.
									string iName = dbi.Name;
									string iSeed = dbi.Seed.ToString();
									_window.Dispatcher.BeginInvoke(new Action(() =>
										_delegateAddLogRow(_log, -99, "DBH: DB HAS BEEN CHANGED: [{0}{1}][{2}] is not in the DB anymore.", true,
											Item.GetColor2Rarity(dbi.Rarity), iName, iSeed))
											);

								}
							}

							int added = 0;
							var adddbitem1 = adddbitem.GroupBy(
															i => new
																{
																	i.BaseItemId
																	, i.Seed
																	, i.PrefixId
																	, i.SuffixId
																	, i.RelicId
																	, i.RelicBonusId
																	, i.RelicSeed
																	, i.Var1
																	, i.AugmentId
																	, i.AugmentSeed
																	, i.ModifierId
																	, i.TransmuteId
																	, i.Unknown
																}
															)
														.Select(group => group.First()).ToList();
							foreach (var dbi in adddbitem1)
							{
								bool found = true;
								if (!_clearEnhancements)
								{
									// In normal mode an item counts as new unless all thirteen
									// fields match a stored row.
									found = _DB.TItems.Where(i =>
											(i.Seed == dbi.Seed &&
												i.BaseItemId == dbi.BaseItemId
												&& i.PrefixId == dbi.PrefixId
												&& i.SuffixId == dbi.SuffixId
												&& i.RelicId == dbi.RelicId
												&& i.RelicBonusId == dbi.RelicBonusId
												&& i.RelicSeed == dbi.RelicSeed
												&& i.Var1 == dbi.Var1
												&& i.AugmentId == dbi.AugmentId
												&& i.AugmentSeed == dbi.AugmentSeed
												&& i.ModifierId == dbi.ModifierId
												&& i.TransmuteId == dbi.TransmuteId
												&& i.Unknown == dbi.Unknown
											)
											).Any();
								} else
								{
									// Clear-enhancements mode matches on six fields only, so a
									// copy that differs only by relic, augment or transmute data
									// counts as already stored. The incoming item is also stripped
									// of those fields, except that Diablo 2 keeps AugmentId and
									// Var1.
									found = _DB.TItems.Where(i =>
											(i.Seed == dbi.Seed &&
												i.BaseItemId == dbi.BaseItemId
												&& i.PrefixId == dbi.PrefixId
												&& i.SuffixId == dbi.SuffixId
												&& i.ModifierId == dbi.ModifierId
												&& i.Unknown == dbi.Unknown
											)
										).Any();
									dbi.RelicId = string.Empty;
									dbi.RelicSeed = 0;
									dbi.RelicBonusId = string.Empty;
									if (!TQData.IsDiablo2)
									{
										dbi.AugmentId = string.Empty;
										dbi.Var1 = 0;
									}
									dbi.AugmentSeed = 0;
									dbi.TransmuteId = string.Empty;
								}
								// Only new items are inserted and queued for recount. Items that
								// match a stored row are skipped without a log line.
								if (!found)
								{
									string dbiname = Database.CleanupItemName(dbi.Name);
									string iSeed = dbi.Seed.ToString();
									if (ShowLog)
									{
										_window.Dispatcher.BeginInvoke(new Action(() =>
											_delegateAddLogRow(_log, 1, "DBH: [{0}{1}][{2}] ADDED to DB. attr qty = {3}", true,
												Item.GetColor2Rarity(dbi.Rarity), dbiname, iSeed, dbi.Bonuses.Count.ToString()))
											);
									}
									_DB.TItems.Add(dbi);
									PushCalcQueue(dbi);
									added++;
								}
							}

							// All item changes are saved at once. Success plays the update sound,
							// and failure goes to the error log.
							if ((added > 0) || (deletedItemsCount>0))
							{
								try
								{
									_DB.SaveChanges();
									_spCollectionUpdated.Play();
								}
								catch (Exception ex)
								{
									_window.Dispatcher.BeginInvoke(new Action(() =>
										_delegateAddLogRow(_logError, -1, "DBH ERROR: {0}", true, ex)));
								}
								finally
								{
								}
							}
							// Writes a summary row "DBH: added / deleted" in four pieces. Only the
							// last piece ends the row.
							_window.Dispatcher.BeginInvoke(new Action(() =>
								_delegateAddLogRow(_log, 0, "DBH: ", false)));
							_window.Dispatcher.BeginInvoke(new Action(() =>
								_delegateAddLogRow(_log, 1, added.ToString() + " ", false)));
							_window.Dispatcher.BeginInvoke(new Action(() =>
								_delegateAddLogRow(_log, 0, "/", false)));
							_window.Dispatcher.BeginInvoke(new Action(() =>
								_delegateAddLogRow(_log, -1, " " + deletedItemsCount.ToString(), true)));
							// The total is read after the save while still holding locker.
							int total = _DB.TItems.Count();
							_tbCount.Dispatcher.BeginInvoke(new Action(() =>_tbCount.Text = total.ToString()));

							_logger.Debug("DBHelper->DBHelperFunc() QUEUE LEFT");
							// Resumes recounting only if this batch was the one that paused it.
							if (!redrawWasPaused)
								TogglePauseRedrawThread(false);
							
						}
					}
				}
				if (f_StopRequest)
					return;
				Thread.Sleep(1000);
			}
			Console.WriteLine(">>>>>>>>>>>> DBHelperFunc stop >>>>>>>>");
		}


		public void PushCalcQueue(string itype, string iclass, string item)
		{
			lock (ItemCollection)
			{
				try
				{
					// A computed count (0 or more) is kept under "Counted" so the recount thread
					// can adjust the parent total by the difference. Count -1 then forces a
					// recount. A missing path throws and is ignored here, but it is still queued
					// and the recount thread skips it.
					if ((int)ItemCollection[itype][iclass][item]["Count"] >= 0)
						ItemCollection[itype][iclass][item]["Counted"] = ItemCollection[itype][iclass][item]["Count"];
					ItemCollection[itype][iclass][item]["Count"] = -1;
				}
				catch (Exception)
				{
				}
			}
			lock (_calcQueue)
			{
				// Repeated paths are not merged. A duplicate is recomputed only while its Count is
				// still -1 or 0.
				_calcQueue.AddFirst(new [] { itype, iclass, item });
			}
		}
		// число, посчитанное до сброса в PushCalcQueue (уже учтено в итоге группы); -1 - ещё не считали
		private static int LastCount(Dictionary<string, object> entry)
		{
			return entry.ContainsKey("Counted") ? (int)entry["Counted"] : -1;
		}
		public void PushCalcQueue(DBModel.TItem item)
		{
			
			// Only Legendary and Epic items, plus Rare items of type ItemArtifact, take part.
			// Faction warrants are excluded.
			if (item.Rarity.ToUpperInvariant() != "LEGENDARY" && item.Rarity.ToUpperInvariant() != "EPIC" && item.Rarity.ToUpperInvariant() != "RARE")
				return;
			if (item.Rarity.ToUpperInvariant() == "RARE" && item.Type.ToUpperInvariant() != "ItemArtifact".ToUpperInvariant())
				return;
			if (item.Type.ToUpperInvariant() == "ItemFactionWarrant".ToUpperInvariant())
				return;
			// The path is resolved from BaseItemId and the game name. Nothing is queued when it
			// has no type.
			CollectionItemPath cip = new CollectionItemPath(item.BaseItemId, _gameName);
			if (cip != null && cip.iType!=null)
			{
				// Queues the item entry, its class aggregate and its set, if any. Because of front
				// insertion they are recounted in reverse order.
				PushCalcQueue(cip.iType, cip.iClass, cip.iIndex);
				PushCalcQueue(cip.iType, cip.iClass, "");
				if (cip.iSetId!=null)
					PushCalcQueue("SETS", "", cip.iSetId);
			}
		}
		public void TogglePauseRedrawThread(bool pause)
		{
			// Pausing also shows "(paused)" and hides the wait indicator. Resuming leaves those
			// controls for the recount thread to update.
			if (pause)
			{
				_threadRedrawCollectionWaitEvent.Reset();
				_collectionCalcQueueSpeed.Dispatcher.BeginInvoke(new Action(() =>
					_collectionCalcQueueSpeed.Content = "(paused)"));
				_collectionWaitButton.Dispatcher.BeginInvoke(new Action(() =>
					_collectionWaitButton.Visibility = Visibility.Hidden));
				_logger.Debug("Redraw paused");
			}
			else
			{
				_threadRedrawCollectionWaitEvent.Set();
				_logger.Debug("Redraw continued");
			}
		}
		private void RedrawCollectionFunc(object obj)
		{
			_logger.Debug("DBHelper->RedrawCollectionFunc() STARTED");
			Label lb = (obj as List<UIElement>)[0] as Label; 
			Label lbspeed = (obj as List<UIElement>)[1] as Label;
			double timewhenstarted = DateTime.Now.Ticks;
			int completed = 0;
			while (!f_StopRequest)
			{
				// Returns as soon as the event is set, otherwise after one second. While paused,
				// each pass therefore starts after that timeout.
				_threadRedrawCollectionWaitEvent.WaitOne(1000);
				if (f_StopRequest)
					return;
				string[] result = new string[5];
				
				int counter = 0;
				lock (_calcQueue)
				{
					counter = _calcQueue.Count;
				}
				string qcount = counter.ToString();
				// With an empty queue, the indicator is hidden, both labels are cleared and the
				// thread sleeps half a second.
				if (counter == 0)
				{
					_collectionWaitButton.Dispatcher.BeginInvoke(new Action(() =>
						_collectionWaitButton.Visibility = Visibility.Hidden));
					lb.Dispatcher.BeginInvoke(new Action(() => lb.Content = ""));
					lbspeed.Dispatcher.BeginInvoke(new Action(() => lbspeed.Content = ""));
					_logger.Debug("DBHelper->RedrawCollectionFunc() QUEUE IS EMPTY >> CONTINUE AFTER 500ms");
					Thread.Sleep(500);
					continue;
				}
				else
				{
					_collectionWaitButton.Dispatcher.BeginInvoke(new Action(() =>
						_collectionWaitButton.Visibility = Visibility.Visible));
				}
				string[] cq;
				lock (_calcQueue)
				{
					cq = _calcQueue.First();
					_calcQueue.RemoveFirst();
				}
				string itype = cq[0];
				string iclass = cq[1];
				string item = cq[2];
				// Paths that are not in ItemCollection are skipped.
				if (!((ItemCollection.ContainsKey(itype) && ItemCollection[itype].ContainsKey(iclass)) && ItemCollection[itype][iclass].ContainsKey(item)))
				{
					_logger.Debug(string.Format("DBHelper->RedrawCollectionFunc(): item [{0}] of class [{1}] of type [{2}] NOT EXIST IN COLLECTION >> CONTINUE", item, iclass, itype));
					continue;
				} else
				{
					_logger.Debug(string.Format("DBHelper->RedrawCollectionFunc(): CALC item [{0}] of class [{1}] of type [{2}]", item, iclass, itype));
					if (itype == "SETS")
					{
						// The SETS group uses class key "", so PrepareCollections replaced this
						// type aggregate with a class entry whose Count starts at -1. This lifts
						// it to 0 before it is adjusted.
						if ((int)ItemCollection[itype][""][""]["Count"] < 0)
						{
							lock (ItemCollection)
							{
								ItemCollection[itype][""][""]["Count"] = 0;
							}
						}
						// A set entry counts the distinct pieces of that set found, compared with
						// the Total taken from the set's Count attribute.
						if ((int)ItemCollection[itype][iclass][item]["Count"] <= 0)
						{
							bool wasFull = LastCount(ItemCollection[itype][iclass][item]) == (int)ItemCollection[itype][iclass][item]["Total"];
							lock (locker)
							lock (ItemCollection)
							{
								lock (locker)
								{
									// SetName slashes are turned into backslashes to match the set
									// id.
									ItemCollection[itype][iclass][item]["Count"] = ItemsCount(true, (i) => i.SetName.Replace("/", "\\").ToUpperInvariant() == item.ToUpperInvariant());
								}
								result[0] = itype;
								result[1] = iclass;
								result[2] = item;
								result[3] = ItemCollection[itype][iclass][item]["Count"].ToString();
								result[4] = ItemCollection[itype][iclass][item]["Total"].ToString();

								bool isFull = (int)ItemCollection[itype][iclass][item]["Count"] == (int)ItemCollection[itype][iclass][item]["Total"];

								// The type aggregate counts complete sets. A set with Total 3
								// going from 2 to 3 pieces adds 1, dropping from 3 to 2 subtracts
								// 1, and other changes leave it alone.
								if (wasFull != isFull)
								{
									ItemCollection[itype][""][""]["Count"] = (int)ItemCollection[itype][""][""]["Count"] - (wasFull ? 1 : 0) + (isFull ? 1 : 0);
									string[] resultTypes = { itype, "", "", ItemCollection[itype][""][""]["Count"].ToString(), ItemCollection[itype][""][""]["Total"].ToString() };
									_collectionTabControl.Dispatcher.BeginInvoke(_delegateUpdateCountLabel, resultTypes);
								}
							}
							_collectionTabControl.Dispatcher.BeginInvoke(_delegateUpdateCountLabel, result);
							if (result[3] == result[4])
								_spCollectionFullClass.Play();
						}
					}
					else if (item != "")
					{
						// A single item entry counts every copy, without grouping.
						if ((int)ItemCollection[itype][iclass][item]["Count"] <= 0)
						{
							lock (locker)
							lock (ItemCollection)
							{
								lock (locker)
								{
									if (!TQData.IsDiablo2)
										ItemCollection[itype][iclass][item]["Count"] = ItemsCount(false, (i1) => i1.BaseItemId.Replace("/", "\\").ToUpperInvariant() == item.ToUpperInvariant());
									else
									{
										// In Diablo 2 mode the type name must contain '-'. The
										// text after the first '-' is the rarity that must match
										// together with AugmentId.
										string[] splited = itype.Split(new char[] { '-' });
										string itemrarity = splited[1];
										ItemCollection[itype][iclass][item]["Count"] = ItemsCount(false, (i1) => i1.AugmentId.ToUpperInvariant() == item.ToUpperInvariant() && i1.Rarity.ToUpperInvariant() == itemrarity.ToUpperInvariant());
									}
								}
								result[0] = itype;
								result[1] = iclass;
								result[2] = item;
								result[3] = ItemCollection[itype][iclass][item]["Count"].ToString();
								result[4] = ItemCollection[itype][iclass][item]["Total"].ToString();

							}
							_collectionTabControl.Dispatcher.BeginInvoke(_delegateUpdateCountLabel, result);
						}
					}
					else
					{
						// Type aggregates are never recounted directly. They change only through
						// the class differences below.
						if (iclass == "")
							continue;
						if ((int)ItemCollection[itype][""][""]["Count"] < 0)
						{
							lock (ItemCollection)
							{
								ItemCollection[itype][""][""]["Count"] = 0;
							}
						}
						if ((int)ItemCollection[itype][iclass][""]["Count"] <= 0)
						{
							// Uses the previous class count saved by PushCalcQueue, or 0 if the
							// class was never computed.
							int oldCount = LastCount(ItemCollection[itype][iclass][""]);
							if (oldCount < 0)
								oldCount = 0;
							lock (locker)
							{
								// For this type, the class index carries the rarity after '_', and
								// the class counts distinct artifacts of that rarity. Other types
								// take the rarity from the type name after '-' and match item Type
								// against the class index.
								if (itype.ToUpperInvariant() == "Artifacts/Formulas/Components-Legendary".ToUpperInvariant())
								{
									string[] splited = iclass.Split(new char[] { '_' });
									ItemCollection[itype][iclass][""]["Count"] =
										ItemsCount(true, (i) => i.Type.ToUpperInvariant() == "ItemArtifact".ToUpperInvariant() && i.Rarity.ToUpperInvariant() == splited[1].ToUpperInvariant());
								} else
								{
									string[] splited = itype.Split(new char[] { '-' });
									string itemrarity = splited[1];
									ItemCollection[itype][iclass][""]["Count"] = 
										ItemsCount(true, (i) => i.Type.ToUpperInvariant() == iclass.ToUpperInvariant() && i.Rarity.ToUpperInvariant() == itemrarity.ToUpperInvariant());
								}
								// Adjusts the type aggregate by the difference. With an aggregate
								// of 10, an old class count of 3 and a new one of 5, it becomes
								// 12.
								if((int)ItemCollection[itype][iclass][""]["Count"] != oldCount)
								{
									ItemCollection[itype][""][""]["Count"] = (int)ItemCollection[itype][""][""]["Count"] - oldCount + (int)ItemCollection[itype][iclass][""]["Count"];
									string[] resultTypes = { itype, "", "", ItemCollection[itype][""][""]["Count"].ToString(), ItemCollection[itype][""][""]["Total"].ToString() };
									_collectionTabControl.Dispatcher.BeginInvoke(_delegateUpdateCountLabel, resultTypes);
								}
							}
							result[0] = itype;
							result[1] = iclass;
							result[2] = "";
							// Here item is "", so this reads the class entry.
							result[3] = ItemCollection[itype][iclass][item]["Count"].ToString();
							result[4] = ItemCollection[itype][iclass][item]["Total"].ToString();
							_collectionTabControl.Dispatcher.BeginInvoke(_delegateUpdateCountLabel, result);
							if (result[3] == result[4])
								_spCollectionFullClass.Play();
						}
					}
					completed++;
					// 10,000,000 ticks is one second, so the speed label shows entries handled in
					// about the last second. The count label shows the queue length read before
					// the last entry was taken.
					if (DateTime.Now.Ticks - timewhenstarted >= 10000000)
					{
						timewhenstarted = DateTime.Now.Ticks;
						string qspeed = " (" + completed.ToString() + "/s)";
						completed = 0;
						lb.Dispatcher.BeginInvoke(new Action(() =>
							lb.Content = qcount));
						lbspeed.Dispatcher.BeginInvoke(new Action(() =>
							lbspeed.Content = qspeed));
					}
				}
			}
			_logger.Debug("DBHelper->RedrawCollectionFunc() FINISHED");
		}
		private void PrepareCollections()
		{
			_collectionWaitButton.Dispatcher.BeginInvoke(new Action(() =>
				_collectionWaitButton.Visibility = Visibility.Visible));
			// Reads every file in Collections whose name starts with the game name and '-', and
			// merges its root children.
			string[] collectionFiles = Directory.GetFiles("Collections", _gameName + "-*");
			foreach (var cfile in collectionFiles)
			{
				XDocument doc = XDocument.Load(cfile);
				foreach (var el in doc.Root.Elements())
					CollectionXML.Root.Add(el);
			}
			// SETS is built as one group with Index "" holding the root elements of the game's
			// sets filter file.
			XElement e1_set = new XElement("Group", new XAttribute("Name", "SETS"));
			XElement e2_set = new XElement("Group", new XAttribute("Index", ""), new XAttribute("Name", ""));
			e2_set.Add(XDocument.Load("Filters/" + _gameName + "Sets.xml").Root.Elements());
			e1_set.Add(e2_set);
			CollectionXML.Root.Add(e1_set);
			foreach (var cg in CollectionXML.Root.Elements())
			{
				string tgName = cg.Attribute("Name").Value;
				// For GD, the part after '-' becomes the formula rarity, so such group names need
				// a '-'.
				string[] splited = tgName.Split(new char[] { '-' });
				lock (ItemCollection)
				{
					// Type aggregate: Count 0, and Total equal to the number of Item elements
					// anywhere below the group.
					ItemCollection[tgName] = new Dictionary<string, Dictionary<string, Dictionary<string, object>>>();
					ItemCollection[tgName][""] = new Dictionary<string, Dictionary<string, object>>();
					ItemCollection[tgName][""][""] = new Dictionary<string, object>();
					ItemCollection[tgName][""][""]["Count"] = 0;
					ItemCollection[tgName][""][""]["Total"] = cg.Descendants("Item").Count();
				}
				foreach (var cgroup in cg.Elements("Group"))
				{
					lock (ItemCollection)
					{
						// Class entry: Count -1 (pending), and Total equal to all child elements
						// of the group. For SETS the Index is "", so this replaces the type
						// aggregate made above.
						ItemCollection[tgName][cgroup.Attribute("Index").Value] = new Dictionary<string, Dictionary<string, object>>();
						ItemCollection[tgName][cgroup.Attribute("Index").Value][""] = new Dictionary<string, object>();
						ItemCollection[tgName][cgroup.Attribute("Index").Value][""]["Count"] = -1;
						ItemCollection[tgName][cgroup.Attribute("Index").Value][""]["Total"] = cgroup.Elements().Count();
					}
					foreach (var citem in cgroup.Elements("Item"))
					{
						lock (ItemCollection)
						{
							ItemCollection[tgName][cgroup.Attribute("Index").Value][citem.Attribute("Index").Value] = new Dictionary<string, object>();
							ItemCollection[tgName][cgroup.Attribute("Index").Value][citem.Attribute("Index").Value]["Count"] = -1;
							// Ordinary items need a numeric Lvl attribute, and Total holds that
							// value. For SETS, Total is the Count attribute, or 0 when it is
							// missing or not a number.
							ItemCollection[tgName][cgroup.Attribute("Index").Value][citem.Attribute("Index").Value]["Total"] = -1;

							if (tgName == "SETS")
							{
								ItemCollection[tgName][cgroup.Attribute("Index").Value][citem.Attribute("Index").Value]["Total"] = 0;
								try
								{
									ItemCollection[tgName][cgroup.Attribute("Index").Value][citem.Attribute("Index").Value]["Total"] = Int32.Parse(citem.Attribute("Count").Value);
								}
								catch
								{
								}
							}
							else
							{
								ItemCollection[tgName][cgroup.Attribute("Index").Value][citem.Attribute("Index").Value]["Total"] = Int32.Parse(citem.Attribute("Lvl").Value);
							}
							// The blueprint id is kept as a string. For GD it is also registered
							// in FormulasCollection1 as not found.
							if (citem.Attribute("Blueprint") != null)
							{
								ItemCollection[tgName][cgroup.Attribute("Index").Value][citem.Attribute("Index").Value]["Blueprint"] = citem.Attribute("Blueprint").Value;
								if (_gameName == "GD")
									AddFormulaToCollection(splited[1], cgroup.Attribute("Index").Value, citem.Attribute("Index").Value, citem.Attribute("Blueprint").Value, "0");
							}
						}
						// With autostart on, every item entry is queued for counting.
						if (_autostartCollectionsCalc)
							PushCalcQueue(tgName, cgroup.Attribute("Index").Value, citem.Attribute("Index").Value);
					}
				}
				lock (ItemCollection)
				{
				}
			}
			lock (ItemCollection)
			{
				// FORMULAS has only an aggregate, and UpdateFormulas maintains it.
				ItemCollection["FORMULAS"] = new Dictionary<string, Dictionary<string, Dictionary<string, object>>>();
				ItemCollection["FORMULAS"][""] = new Dictionary<string, Dictionary<string, object>>();
				ItemCollection["FORMULAS"][""][""] = new Dictionary<string, object>();
				ItemCollection["FORMULAS"][""][""]["Total"] = 0;
				ItemCollection["FORMULAS"][""][""]["Count"] = 0;
			}
			_collectionWaitButton.Dispatcher.BeginInvoke(new Action(() =>
				_collectionWaitButton.Visibility = Visibility.Hidden));
		}
		private void AddFormulaToCollection(string rarity, string classId, string itemId, string bpId, string isFound)
		{
			// Replaces any existing entry with the same blueprint id. The key is stored exactly as
			// given.
			FormulasCollection1[bpId] = new Dictionary<string, string>();
			FormulasCollection1[bpId]["rarity"] = rarity;
			FormulasCollection1[bpId]["classId"] = classId;
			FormulasCollection1[bpId]["itemId"] = itemId;
			FormulasCollection1[bpId]["Found"] = isFound;
		}
		internal void UpdateFormulas(List<string> bpIds, bool isFound, int totalBP)
		{
			
			if (bpIds != null)
			{
				int count = 0;
				foreach (var bpId in bpIds)
				{
					count++;
					// Ids are turned into backslash form and upper case before lookup.
					string bpIdUC = bpId.Replace("/", "\\").ToUpperInvariant();
					bool currItemWasFound = false;
					if (FormulasCollection1.ContainsKey(bpIdUC))
					{
						currItemWasFound = FormulasCollection1[bpIdUC]["Found"] == "1" ? true : false;
						FormulasCollection1[bpIdUC]["Found"] = isFound
							? "1": "0";
						;
					}
					else
					{
						// For an unknown blueprint, the record's artifactName is followed, and if
						// that names a loot table, its lootName1 is followed too. Rarity comes
						// from itemClassification, or is QUEST when quest is "1". Lvl comes from
						// levelRequirement, falling back to itemLevel when that is "0".
						DBRecordCollection rc = Database.DB.GetRecordFromFile(bpIdUC);

						string artifactName = rc.GetString("artifactName").Replace("/", "\\").ToUpperInvariant();
						rc = Database.DB.GetRecordFromFile(artifactName);
						if (rc.GetString("Class").StartsWith("LootItemTable", StringComparison.OrdinalIgnoreCase))
						{
							artifactName = rc.GetString("lootName1");
							rc = Database.DB.GetRecordFromFile(artifactName, true);
						}
						string rarity = rc.GetString("itemClassification");
						if (rc.GetString("quest") == "1")
							rarity = "QUEST";
						FormulasCollection1[bpIdUC] = new Dictionary<string, string>();
						FormulasCollection1[bpIdUC]["rarity"] = rarity;
						FormulasCollection1[bpIdUC]["classId"] = rc.GetString("Class");
						FormulasCollection1[bpIdUC]["itemId"] = artifactName;
						FormulasCollection1[bpIdUC]["Found"] = isFound ? "1" : "0";
						FormulasCollection1[bpIdUC]["Lvl"] = rc.GetString("levelRequirement");
						if (FormulasCollection1[bpIdUC]["Lvl"] == "0")
							FormulasCollection1[bpIdUC]["Lvl"] = rc.GetString("itemLevel");
						Console.WriteLine("============ "+count.ToString() + " == " + bpIdUC);
					}
					// Adjusts the found count by the change. New entries start as not found, so
					// two new found ids raise Count by 2, while marking a found one as not found
					// lowers it by 1.
					if (currItemWasFound != isFound)
					{
						lock (ItemCollection)
						{
							ItemCollection["FORMULAS"][""][""]["Count"] = (int)ItemCollection["FORMULAS"][""][""]["Count"] - (currItemWasFound ? 1 : 0) + (isFound ? 1 : 0);
						}
					}
				}
			}
			lock (ItemCollection)
				{
				// Total is the number of known formulas, including those first seen in this call.
				ItemCollection["FORMULAS"][""][""]["Total"] = FormulasCollection1.Count();
			}
			{
				string[] resultTypes = { "FORMULAS", "", "", ItemCollection["FORMULAS"][""][""]["Count"].ToString(), ItemCollection["FORMULAS"][""][""]["Total"].ToString() };
				_collectionTabControl.Dispatcher.BeginInvoke(_delegateUpdateCountLabel, resultTypes);
			}
		}
		private void CalcCollection(Label labelCount, Label labelSpeed)
		{
		}
		/// <summary>
		/// Returns -99 when any level of the path is missing, and idata must be a key of the entry.
		/// A value of 0 or less queues a recount, so reading drives lazy computation. The SETS
		/// aggregate is never queued this way.
		/// </summary>
		public int CollectionItemData(string itype, string iclass, string item, string idata)
		{
			int ret = -99;

			lock (ItemCollection)
			{
				if (!ItemCollection.ContainsKey(itype))
					return -99;
				if (!ItemCollection[itype].ContainsKey(iclass))
					return -99;
				if (!ItemCollection[itype][iclass].ContainsKey(item))
					return -99;
				ret = (int)ItemCollection[itype][iclass][item][idata];
			}

			if (ret <= 0 && ret != -99)
			{
				if( !(itype=="SETS" && item=="") )
					PushCalcQueue(itype, iclass, item);
			}
			
			return ret;
		}
		/// <summary>
		/// Returns null when the item is null or any level or key is missing. The stored value must
		/// be a string, such as Blueprint.
		/// </summary>
		public string CollectionItemStringData(string itype, string iclass, string item, string idata)
		{
			if (item == null)
				return null;
			lock (ItemCollection)
			{
				if (!ItemCollection.ContainsKey(itype))
					return null;
				if (!ItemCollection[itype].ContainsKey(iclass))
					return null;
				if (!ItemCollection[itype][iclass].ContainsKey(item))
					return null;
				if (!ItemCollection[itype][iclass][item].ContainsKey(idata))
					return null;
				
				return (string)ItemCollection[itype][iclass][item][idata];
			}
		}
		public string CollectionItemStringData(string item, string idata)
		{
			CollectionItemPath cip = new CollectionItemPath(item , _gameName);
			return CollectionItemStringData(cip.iType, cip.iClass, cip.iIndex, idata);
		}
		public List<DBModel.TSuit> Suits(Func<DBModel.TSuit, bool> predicate = null)
		{
			if (!IsRemoteDB)
				lock (locker)
				{
					// The predicate runs in memory over the whole table. Remote mode returns null.
					return (predicate == null) ? _DB.TSuits.ToList() : _DB.TSuits.Where(predicate).ToList();
				}
			else
				return null;
		}
		internal void UtilCorrectNamesforGerera(Label tb, ProgressBar pb, Grid modalDialog)
		{
			Thread t = new Thread(UtilCorrectNamesforGereraFunc);
			t.Name = "UtilProcessDBThread";
			// The worker function reads the list as label, progress bar and dialog, in that order.
			t.Start(new List<UIElement>
					{
						tb, pb, modalDialog
					});
		}
		/// <summary>
		/// Rebuilds every stored item from its Item form: Rarity, Name, SetName, DLC and AugmentId,
		/// plus freshly generated bonus rows. It holds locker throughout, so the queue worker and
		/// database reads wait until it ends.
		/// </summary>
		private void UtilCorrectNamesforGereraFunc(object obj)
		{
			ProgressBar pb = (obj as List<UIElement>)[1] as ProgressBar;
			Label tb = (obj as List<UIElement>)[0] as Label;
			Grid modalDialog = (obj as List<UIElement>)[2] as Grid;
			pb.Dispatcher.BeginInvoke(new Action(() => pb.Value = 0));
			tb.Dispatcher.BeginInvoke(new Action(() =>
				tb.Content = ""));
			Thread.Sleep(0);

			int doneCount = 0;
			lock (locker)
			{
				// All bonus rows are deleted first, then recreated per item below.
				_DB.TBonuses.RemoveRange(_DB.TBonuses.ToList());
				var items = _DB.TItems.ToList();
				foreach (var itm in items)
				{
					Item item = Item.MakeFromDBItem(itm);
					itm.Rarity = TQData.IsDiablo2 ? item.D2_ItemStyle.ToString() : item.ItemStyle.ToString();
					itm.Name = Database.CleanupItemName(item.Name);
					itm.SetName = item.SetName;
					itm.DLC = item.DLC;
					itm.AugmentId = item.D2_SetUniqueName != null ? item.D2_SetUniqueName : "";
					if(TQData.IsDiablo2)
						item.GetAttributes_D2(false);
					else
						item.GetAttributes(_appendAdditiveAttribs: true, _overrideExisting: false);
					foreach (NTQVIBonus bonus in item.Bonuses)
					{
						DBModel.TBonus m_Bonus = new DBModel.TBonus();
						m_Bonus.Name = bonus.Name;
						m_Bonus.Var = bonus.Var;
						m_Bonus.Value = bonus.Value;
						itm.Bonuses.Add(m_Bonus);
					}
					pb.Dispatcher.BeginInvoke(new Action(() =>
						pb.Value = 100.0 / (items.Count) * doneCount++));
					tb.Dispatcher.BeginInvoke(new Action(() =>
						tb.Content = doneCount.ToString() + "/" + (items.Count).ToString()));
					if(doneCount % 3000 == 2999)
						_DB.SaveChanges();
					Thread.Sleep(0);
				}
				// The final save covers the items after the last periodic save.
				_DB.SaveChanges();
			}
			pb.Dispatcher.BeginInvoke(new Action(() => pb.Value = 100));
			modalDialog.Dispatcher.BeginInvoke(new Action(() =>
				modalDialog.Visibility = Visibility.Collapsed));
		}
		internal void DeleteEnhancedDuplicates(Label lModalProgressMessage, ProgressBar pbModalProgress, Grid modalDialog)
		{
			Thread t = new Thread(UtilDeleteEnhancedDuplicatesFunc);
			t.Name = "UtilDeleteEnhancedDuplicatesThread";
			t.Start(new List<UIElement>
					{
						lModalProgressMessage, pbModalProgress, modalDialog
					});
		}
		/// <summary>
		/// Keeps one item per seven-field key (BaseItemId, Seed, PrefixId, SuffixId, ModifierId,
		/// Unknown, AugmentSeed). It empties both tables, then reinserts the survivors with relic,
		/// augment, transmute and Var1 data cleared and bonuses regenerated.
		/// </summary>
		private void UtilDeleteEnhancedDuplicatesFunc(object obj)
		{

			ProgressBar pb = (obj as List<UIElement>)[1] as ProgressBar;
			Label tb = (obj as List<UIElement>)[0] as Label;
			Grid modalDialog = (obj as List<UIElement>)[2] as Grid;
			int doneCount = 0;
			pb.Dispatcher.BeginInvoke(new Action(() => pb.Value = 0));
			Thread.Sleep(0);
			lock (locker)
			{
				var dbis = _DB.TItems.AsEnumerable()
					.GroupBy(i => new { i.BaseItemId, i.Seed, i.PrefixId, i.SuffixId, i.ModifierId, i.Unknown, i.AugmentSeed })
					.Select(group => group.First())
					.ToList();

				_DB.TBonuses.RemoveRange(_DB.TBonuses);
				_DB.TItems.RemoveRange(_DB.TItems);
				// Both tables are emptied and saved before any survivor is added back.
				_DB.SaveChanges();
				foreach (var dbi in dbis)
				{
					bool found = _DB.TItems.Where(i =>
						(i.Seed == dbi.Seed && i.BaseItemId == dbi.BaseItemId
												&& i.PrefixId == dbi.PrefixId
												&& i.SuffixId == dbi.SuffixId
												&& i.ModifierId == dbi.ModifierId
												&& i.AugmentSeed == dbi.AugmentSeed
												&& i.Unknown == dbi.Unknown))
												.Any();
					dbi.RelicId = string.Empty;
					dbi.RelicSeed = 0;
					dbi.RelicBonusId = string.Empty;
					dbi.AugmentId = string.Empty;
					dbi.TransmuteId = string.Empty;
					dbi.Var1 = 0;
					// The Item is built after stripping, so its bonuses describe the plain item.
					Item item = Item.MakeFromDBItem(dbi);
					foreach (NTQVIBonus bonus in item.Bonuses)
					{
						DBModel.TBonus m_Bonus = new DBModel.TBonus();
						m_Bonus.Name = bonus.Name;
						m_Bonus.Var = bonus.Var;
						m_Bonus.Value = bonus.Value;
						dbi.Bonuses.Add(m_Bonus);
					}
					if (!found)
					{
						_DB.TItems.Add(dbi);
					}
					pb.Dispatcher.BeginInvoke(new Action(() =>
						pb.Value = 100.0 / (dbis.Count) * doneCount++));
					tb.Dispatcher.BeginInvoke(new Action(() =>
						tb.Content = doneCount.ToString() + "/" + (dbis.Count).ToString()));
					Thread.Sleep(0);
				}
				_DB.SaveChanges();
			}
			pb.Dispatcher.BeginInvoke(new Action(() => pb.Value = 100));
			modalDialog.Dispatcher.BeginInvoke(new Action(() =>
				modalDialog.Visibility = Visibility.Collapsed));
		}
		internal void Stop()
		{
			// The service host is closed first. The stop flag is then set, and the recount thread
			// is woken so it exits without waiting out a timeout. Both threads are then joined.
			StopWCFService();
			f_StopRequest = true;
			if (_threadRedrawCollection != null)
			{
				_threadRedrawCollectionWaitEvent.Set();
				_threadRedrawCollection.Join();
			}
			if (_threadDBHelper != null)
				_threadDBHelper.Join();
			// With the stop flag set, the RDBClient getter returns null unless a live client
			// already exists.
			if (RDBClient != null)
				RDBClient.Close();
		}

		/// <summary>
		/// When true, added items are matched on fewer fields and lose their relic, augment and
		/// transmute data.
		/// </summary>
		private bool _clearEnhancements;
		private bool _autostartCollectionsCalc;
		#region Supply chests
		#endregion
		#region Standart properties
		private TextBlock _log = null;
		private TextBox _tbCount = null;
		private bool f_StopRequest = false;
		private Queue<NTQVQueueItem> _queue = new Queue<NTQVQueueItem>();
		private string _DBFile = null;
		public bool IsRemoteDB = false;
		#endregion
		/// <summary>
		/// Static, so every DBHelper instance shares this one database lock.
		/// </summary>
		private static object locker = new object();


		#region Collection properties
		private TextBlock _logError = null;
		private TabControl _collectionTabControl = null;
		private Button _collectionWaitButton = null;
		private Label _collectionCalcQueueCount = null;
		private Label _collectionCalcQueueSpeed = null;
		#endregion
		#region UI sounds
		private SoundPlayer _spCollectionUpdated = new SoundPlayer("Sounds/message_mail.wav");
		private SoundPlayer _spCollectionNewItem = new SoundPlayer("Sounds/geo_success.wav");
		private SoundPlayer _spCollectionFullClass = new SoundPlayer("Sounds/buff_general.wav");
		#endregion
		#region SharedDB options
		private bool _sharedDBEnabled = false;
		private DBHelperServiceClient _rdbclient = null;
		private DBHelperServiceClient RDBClient
		{
			// Builds the client lazily and rebuilds it when Closed or Faulted, aborting the old
			// one. It returns null once stopping. The endpoint is the remote path, with a
			// 12,000,000-byte message limit and a one-minute send timeout.
			get
			{
				if (_rdbclient == null || _rdbclient.State == CommunicationState.Closed || _rdbclient.State == CommunicationState.Faulted)
				{
					if (f_StopRequest)
						return null;
					if (_rdbclient != null)
						_rdbclient.Abort();
					var binding = new BasicHttpBinding();
					binding.MaxReceivedMessageSize = 12000000;
					binding.SendTimeout = new TimeSpan(0, 1, 0);
					_rdbclient = new DBHelperServiceClient(binding, new EndpointAddress(_DBFile));
				}
				return _rdbclient;
			}
		}
		#endregion
		#region HTTP-Service
		private ServiceHost DBHelperHost;
		public bool SharedDBEnabled
		{
			get { return _sharedDBEnabled; }
			// Every set closes the current host first. Setting true then starts a new host, so
			// setting true twice restarts it.
			set
			{
				StopWCFService();
				_sharedDBEnabled = value;
				if (_sharedDBEnabled)
				{
					StartWCFService();
				}
			}
		}
		void StopWCFService()
		{
			if(DBHelperHost!=null)
				DBHelperHost.Close();
		}
		void StartWCFService()
		{
			try
			{
				// Hosts a DBHelperService bound to this instance on a local HTTP path built from
				// the SharedDBPort setting and the game name. On any failure the error is written
				// to the error log and the service stays down.
				Uri httpUrl = new Uri(@"http://localhost:" + Properties.Settings.Default.SharedDBPort + "/NTQV2DB/" + _gameName);
				DBHelperHost = new WebServiceHost(new DBHService.DBHelperService(this, _window), new Uri[] { httpUrl });
				//Step 2 of the hosting procedure: Enable metadata publishing.
				ServiceMetadataBehavior smb = new ServiceMetadataBehavior();
				DBHelperHost.Description.Behaviors.Add(smb);

				//Step 3 of the hosting procedure: Add a service endpoint.
				DBHelperHost.Description.Behaviors.Remove(typeof(ServiceDebugBehavior));
				// Faults sent to clients carry exception details.
				DBHelperHost.Description.Behaviors.Add(new ServiceDebugBehavior { IncludeExceptionDetailInFaults = true });
				BasicHttpBinding basicBinding = new BasicHttpBinding();
				basicBinding.SendTimeout = new TimeSpan(0, 10, 0);
				DBHelperHost.AddServiceEndpoint(typeof(DBHService.IDBHelperService),
					basicBinding, httpUrl);
				//Step 4 of the hosting procedure: Enable the Metadata Exchange Endpoint.
				DBHelperHost.AddServiceEndpoint(typeof(IMetadataExchange),
					MetadataExchangeBindings.CreateMexHttpBinding(), "mex");

				//Added for WCF Discovery support
				ServiceDiscoveryBehavior discoBehavior = new ServiceDiscoveryBehavior();
				discoBehavior.AnnouncementEndpoints.Add(new UdpAnnouncementEndpoint());

				DBHelperHost.Description.Behaviors.Add(discoBehavior);
				DBHelperHost.AddServiceEndpoint(new UdpDiscoveryEndpoint());

				// A second endpoint under "/web" with WebHttpBehavior exposes the same contract in
				// REST style.
				var webBinding = new WebHttpBinding();
				basicBinding.SendTimeout = new TimeSpan(0, 10, 0);
				var endp = DBHelperHost.AddServiceEndpoint(typeof(DBHService.IDBHelperService),
					webBinding, httpUrl+"/web");
				endp.Behaviors.Add(new WebHttpBehavior());
				//Step 5 of the hosting procedure: Start the service.
				DBHelperHost.Open();
			}
			catch (Exception ex)
			{
				_window.Dispatcher.BeginInvoke(new Action(() =>
					_delegateAddLogRow(_logError, -1, "HTTP-Service START ERROR: {0}", true, ex.Message)));
			}
		}
		#endregion
	}
}
