/*
 * Logs an account into a robot vacuum cloud, keeps a table of its robots with one push connection
 * each, and keeps the access token alive. Link gets a token, reads the robot list, registers each
 * robot, opens its push broker, and starts a polling timer, a 30-second report timer and a renewal
 * timer. Device state comes in from pushes (onPublish) and from property reads (initDevice). A new
 * device is announced through onAdd at most once, and onUpdate is held back until then. m_Locker
 * serializes login and renewal, m_Mutex guards the tables and sets, and m_Disposing makes late
 * callbacks return early.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

using Newtonsoft.Json.Linq;
using SOLNOTEC.BaseClass;
using SOLNOTEC.Support;

namespace SOLNOTEC.Devices
{
	/// <summary>
	/// Dreame扫地机器人云端控制库
	/// </summary>
	public class SOLNOTECDreame : SOLNOTECBaseActions
	{
		/// <summary>
		/// Created by Link with onPolling as its timeout handler; told of success or failure after
		/// each polling round.
		/// </summary>
		private SOLNOTECPolling m_Polling;
		/// <summary>
		/// Created by Link to call onReportRemaining after 30 seconds.
		/// </summary>
		private SOLNOTECTimer m_Reporter;
		/// <summary>
		/// Replaced by scheduleRenewal, syncCloud and onRenewal, and the old timer is disposed
		/// first each time, so only the newest one stays referenced.
		/// </summary>
		private SOLNOTECTimer m_Renewal;
		//是否在同步心跳
		private bool m_Syncing;
		//存在释放中
		private volatile bool m_Disposing;

		/// <summary>
		/// 同步令牌
		/// </summary>
		public Action<string> onToken;
		/// <summary>
		/// 全局告警函数
		/// </summary>
		public Action<DreameVacuum, string> onAlert;
		//同步令牌锁
		private readonly object m_Locker = new object();
		//设备变更锁
		private readonly object m_Mutex = new object();
		//登录到服务器
		private readonly DreameCloud m_Cloud = new DreameCloud();
		//设备到连接表
		private readonly Dictionary<string, DreameMqtt> m_Brokers = new Dictionary<string, DreameMqtt>();
		//尚未报告的设备
		private readonly HashSet<string> m_Unreported = new HashSet<string>();
		//等待重刷的设备
		private readonly HashSet<string> m_AwaitingRefresh = new HashSet<string>();
		//已重刷设备
		private readonly HashSet<string> m_FullyRead = new HashSet<string>();
		//登录用的口令
		private string m_Password = string.Empty;
		//最后的刷新时间
		private DateTime m_Refreshed = DateTime.MinValue;
		//连接延迟时间
		private int m_Delay = 900;
		/// <summary>
		/// 服务器是否拒绝了登录
		/// </summary>
		public bool wasRefused
		{
			get; private set;
		}
		//推送连接地址，为空时使用设备地址
		public string mqttAddress
		{
			get; set;
		} = string.Empty;
		//云服务器地址
		public string cloudAddress
		{
			get
			{
				return m_Cloud.cloudAddress;
			}
			set
			{
				// Null is stored as an empty string.
				m_Cloud.cloudAddress = value ?? string.Empty;
			}
		}
		/// <summary>
		/// 设备清单
		/// </summary>
		public Dictionary<string, DreameVacuum> Devices
		{
			get; private set;
		} = new Dictionary<string, DreameVacuum>();
		/// <summary>
		/// 设置控制台输出函数
		/// </summary>
		/// <param name="console">输出函数</param>
		public void setConsole(Action<string> console)
		{
			// Devices and brokers created later get this handler when they are made, so only the
			// existing ones need updating here.
			onConsole = console;
			onConsole?.Invoke(SOLNOTECLegacy.u8_152);
			m_Cloud.onConsole = console;
			lock (m_Mutex)
			{
				foreach (DreameMqtt v in m_Brokers.Values)
				{
					v.onConsole = console;
				}
				foreach (DreameVacuum v in this.Devices.Values)
				{
					v.onConsole = console;
				}
			}
		}
		/// <summary>
		/// 检查用户名和密码
		/// </summary>
		/// <param name="email">帐号邮箱</param>
		/// <param name="password">帐号口令</param>
		/// <param name="region">所在地区</param>
		public bool? checkLogin(string email, string password, string region)
		{
			onConsole?.Invoke(SOLNOTECLegacy.u8_999 + email);
			// A throwaway client is used so that checking credentials leaves the linked session
			// and its token untouched.
			using (DreameCloud c = new DreameCloud
			{
				onConsole = onConsole,
				onException = onException,

				cloudAddress = cloudAddress
			})
			{
				return c.checkLogin(email, password, region);
			}
		}
		/// <summary>
		/// 登录并开始工作，出错返回假
		/// </summary>
		/// <param name="email">帐号邮箱</param>
		/// <param name="password">帐号口令</param>
		/// <param name="region">所在地区</param>
		/// <param name="saved">保存的令牌</param>
		public bool Link(string email, string password, string region, string saved = "")
		{
			onConsole?.Invoke("Link: " + email + SOLNOTECLegacy.u8_999 + region);
			// The whole login holds m_Locker, so it cannot interleave with a token renewal in
			// onRenewal.
			lock (m_Locker)
			{
				if (m_Disposing)
				{
					return false;
				}
				try
				{
					onBegin?.Invoke();
					wasRefused = false;
					m_Password = password ?? string.Empty;
					m_Cloud.onConsole = onConsole;
					m_Cloud.onException = onException;
					m_Cloud.load(saved, (email ?? string.Empty).Trim(), region);
					//没有令牌时刷新或重新登录
					if (!m_Cloud.hasToken && !m_Cloud.renew() && !syncToken())
					{
						return false;
					}
					// Hands the new token to onToken so the caller can store it and pass it back
					// as saved.
					syncStored();
					//获取设备清单
					List<DreameRobotInfo> robots = m_Cloud.readRobots(out bool auth);
					// A failed list read that reports an auth problem gets one retry after
					// renewing or signing in again; other failures are not retried.
					if (robots == null && auth)
					{
						if (m_Cloud.renew() || syncToken())
						{
							syncStored();
							robots = m_Cloud.readRobots(out auth);
						}
					}
					if (robots == null)
					{
						onError?.Invoke(SOLNOTECLegacy.u8_511 + m_Cloud.lastError + SOLNOTECLegacy.u8_1025);
						return false;
					}
					// Dispose may have run during the network calls, so this is checked again
					// before the client is marked linked.
					if (m_Disposing)
					{
						return false;
					}
					isLinked = true;
					isOnline = true;
					//读取到设备首次入库
					foreach (var v in robots)
					{
						applyRobot(v);
					}
					//初始化连接到服务器
					foreach (var v in getDevices())
					{
						// Opens the push broker now; the queued call reads properties in the
						// background, and that first read is full because the device is not yet in
						// m_FullyRead.
						initDevice(v);
						ThreadPool.QueueUserWorkItem(_ => initDevice(v, false));
					}
					lock (m_Mutex)
					{
						if (m_Disposing)
						{
							return false;
						}
						// Old timers are disposed, so calling Link again does not leave duplicate
						// timers running.
						m_Reporter?.Dispose();
						m_Reporter = new SOLNOTECTimer(onReportRemaining, 30, false, false);
						m_Polling?.Dispose();
						m_Polling = new SOLNOTECPolling();
						m_Polling.onTimedout = onPolling;
						m_Polling.Start(pollingSeconds);
					}
					scheduleRenewal();
					return true;
				}
				catch (Exception e)
				{
					onException?.Invoke(SOLNOTECLegacy.u8_1522, e);
					return false;
				}
			}
		}
		//用口令登录
		private bool syncToken()
		{
			// Returns false after sign-in fails. onInvalidLogin fires only when the server refused
			// the login, and onError fires on every failure.
			onConsole?.Invoke(SOLNOTECLegacy.u8_1011);
			//如果登录成功
			if (m_Cloud.signIn(m_Password))
			{
				return true;
			}
			//报告出错信息
			wasRefused = m_Cloud.wasRefused;
			if (wasRefused)
			{
				onInvalidLogin?.Invoke();
			}
			onError?.Invoke(SOLNOTECLegacy.u8_1021 + m_Cloud.lastError);
			return false;
		}
		//更新访问令牌
		private void syncStored()
		{
			onConsole?.Invoke(SOLNOTECLegacy.u8_645);
			try
			{
				// Catches exceptions from both save and the caller's handler, so a storage failure
				// does not abort Link or onRenewal.
				onToken?.Invoke(m_Cloud.save());
			}
			catch (Exception e)
			{
				onException?.Invoke(SOLNOTECLegacy.u8_645, e);
			}
		}
		//加入一个设备
		private void applyRobot(DreameRobotInfo v)
		{
			lock (m_Mutex)
			{
				if (m_Disposing)
				{
					return;
				}
				// A new device goes into m_Unreported, which holds back onUpdate until onAdd has
				// fired for it.
				if (!this.Devices.TryGetValue(v.did, out DreameVacuum device))
				{
					//首次打入库表
					device = new DreameVacuum(v);
					device.onConsole = onConsole;
					device.onException = onException;
					device.onAlert = onMessage;
					this.Devices[v.did] = device;
					m_Unreported.Add(v.did);
				}
				else
				{
					//更新基本信息
					device.setInfo(v);
				}
				// Rebound on every call, so the send delegate always routes through this client's
				// sendRequest.
				device.send = (method, parameters) => sendRequest(device, method, parameters);
			}
		}
		//增加代理设备
		private void initDevice(DreameVacuum v)
		{
			onConsole?.Invoke(SOLNOTECLegacy.u8_1035 + v.Name);
			DreameMqtt broker;
			lock (m_Mutex)
			{
				if (m_Disposing)
				{
					return;
				}
				//如果是首次加入
				if (!m_Brokers.TryGetValue(v.info.did, out broker))
				{
					string did = v.info.did;
					broker = new DreameMqtt();
					broker.onConsole = onConsole;
					broker.onException = onException;
					broker.onChanged = onPublish;
					broker.onReady = isOk => onBrokerReady(did, isOk);
					broker.onRefused = onFault;
					m_Brokers[did] = broker;
				}
			}
			//推送服务器地址
			string host = mqttAddress.Length > 0 ? mqttAddress : v.info.host;
			//连接到服务器
			if (host.Length == 0 || !broker.Link(host, v.info, m_Cloud.session, deviceOwner(v.info)))
			{
				onConsole?.Invoke(SOLNOTECLegacy.u8_1171 + v.Name + SOLNOTECLegacy.u8_1222 + host + SOLNOTECLegacy.u8_1181);
			}
		}
		//报告新设备
		private void reportDevice(DreameVacuum v)
		{
			lock (m_Mutex)
			{
				// Remove returns false when the device was already reported, so a second call does
				// nothing.
				if (m_Disposing || !m_Unreported.Remove(v.info.did))
				{
					return;
				}
			}
			onConsole?.Invoke(SOLNOTECLegacy.u8_1211 + v.Name);
			onAdd?.Invoke(v);
		}
		//查询是否尚未报告
		private bool isUnreported(DreameVacuum v)
		{
			lock (m_Mutex)
			{
				return m_Unreported.Contains(v.info.did);
			}
		}
		//发送数据
		private string sendRequest(DreameVacuum v, string method, JToken parameters)
		{
			onConsole?.Invoke(SOLNOTECLegacy.u8_1201 + v.Name + SOLNOTECLegacy.u8_999 + method);
			//发送数据
			JToken result = m_Cloud.send(v.info, method, parameters, out string error);
			onSent(v, error);
			// For this method the result is an array whose first element carries the code field; a
			// non-empty code other than the u8_999 constant is returned as an error string.
			if (result != null && method == SOLNOTECLegacy.u8_1251)
			{
				//检查获取动作
				string code = DreameText.str((result as JArray)?.FirstOrDefault()?[SOLNOTECLegacy.u8_341]);
				if (code.Length > 0 && code != SOLNOTECLegacy.u8_999)
				{
					return SOLNOTECLegacy.u8_1241 + code + SOLNOTECLegacy.u8_1171;
				}
			}
			if (result != null && method == SOLNOTECLegacy.u8_1231)
			{
				//检查设置动作
				string code = DreameText.str(result[SOLNOTECLegacy.u8_341]);
				if (code.Length > 0 && code != SOLNOTECLegacy.u8_999)
				{
					return SOLNOTECLegacy.u8_1241 + code + SOLNOTECLegacy.u8_1171;
				}
				//稍后重读设备状态
				SOLNOTECTimer t = null;
				t = new SOLNOTECTimer(() =>
				{
					t?.Dispose();
					initDevice(v, false);
				}, 3, false, false);
			}
			// An empty string means success; otherwise the cloud's error text is returned.
			return result == null ? error : string.Empty;
		}
		//处理发送结果
		private void onSent(DreameVacuum v, string error)
		{
			onConsole?.Invoke(SOLNOTECLegacy.u8_1191 + v.Name + SOLNOTECLegacy.u8_999 + error);
			if (m_Disposing)
			{
				return;
			}
			//如果被踢下线
			if (error == SOLNOTECLegacy.u8_1181 || error == SOLNOTECLegacy.u8_947)
			{
				if (v.isAvailable)
				{
					v.setOnline(false);
					if (!isUnreported(v))
					{
						onUpdate?.Invoke(v);
					}
				}
			}
			//同步访问令牌
			if (error == SOLNOTECLegacy.u8_1121)
			{
				syncCloud();
			}
		}
		//轮询保活
		private void onPolling()
		{
			onConsole?.Invoke(SOLNOTECLegacy.u8_1131);
			// If one device answers, the round counts as a success. Failed is reported only when
			// devices exist and all of them failed, and with no devices neither is reported.
			bool pass = false;
			foreach (var v in getDevices())
			{
				//读取设备状态
				pass |= initDevice(v, false);
			}
			if (pass)
			{
				m_Polling?.Succeeded();
			}
			else if (getDevices().Count > 0)
			{
				m_Polling?.Failed();
			}
		}
		//再次引导
		private void onBrokerReady(string did, bool ready)
		{
			onConsole?.Invoke($"onBrokerReady({did},{ready})");
			DreameVacuum device;
			lock (m_Mutex)
			{
				// Not-ready marks the device; the next ready clears the mark and queues one
				// reread. For example, false then true gives one reread, but true twice gives
				// none.
				if (!ready)
				{
					//设置重刷标志
					m_AwaitingRefresh.Add(did);
					return;
				}
				//如果断线后未重刷
				if (!m_AwaitingRefresh.Remove(did))
				{
					return;
				}
				this.Devices.TryGetValue(did, out device);
			}
			//线程池排队去重刷数据
			if (device != null)
			{
				ThreadPool.QueueUserWorkItem(_ => initDevice(device, false));
			}
		}
		//读取属性
		private bool initDevice(DreameVacuum v, bool full)
		{
			onConsole?.Invoke($"initDevice({v.Name},{full})");
			if (m_Disposing)
			{
				return false;
			}
			try
			{
				//首次读取时强制刷新
				lock (m_Mutex)
				{
					// A device that has never had a full read gets one, whatever the caller asked
					// for.
					full |= !m_FullyRead.Contains(v.info.did);
				}
				//获取设备属性
				Dictionary<string, JToken> values = m_Cloud.getProperties(v.info, DreameVacuum.stateProps, out string error);
				//如果读取失败
				onSent(v, error);
				if (values == null)
				{
					//如果不是令牌导致的
					if (error != SOLNOTECLegacy.u8_1121 && v.isAvailable)
					{
						//标记离线
						v.setOnline(false);
						//如果已经报告过
						if (!isUnreported(v))
						{
							onUpdate?.Invoke(v);
						}
					}
					//如果需要重刷
					if (full)
					{
						reportDevice(v);
					}
					return false;
				}
				else if (!v.isAvailable)
				{
					v.setOnline(true);
				}
				//赋值到属性表
				bool changed = v.apply(values);
				//如果需要提取数据
				if (full)
				{
					//提取耗材数据
					Dictionary<string, JToken> consumables = m_Cloud.getProperties(v.info, DreameVacuum.lifeProps, out error);
					if (consumables != null)
					{
						v.apply(consumables);
					}
					//提取房间数据
					initDeviceRooms(v);
					//加入重刷数组
					lock (m_Mutex)
					{
						m_FullyRead.Add(v.info.did);
					}
					//报告新设备
					reportDevice(v);
				}
				// After reportDevice the device is no longer unreported, so a full read sends
				// onUpdate right after onAdd.
				if (changed || full)
				{
					if (!isUnreported(v))
					{
						onUpdate?.Invoke(v);
					}
				}
				return true;
			}
			catch (Exception e)
			{
				onException?.Invoke(SOLNOTECLegacy.u8_1323, e);
			}
			return false;
		}
		//读取房间数据
		private void initDeviceRooms(DreameVacuum v)
		{
			onConsole?.Invoke(SOLNOTECLegacy.u8_1334 + v.Name);
			try
			{
				//获取对象名称
				string name = m_Cloud.objectName(v.info);
				//如果没取到
				if (name.Length == 0)
				{
					//按默认规则拼接对象名
					name = $"{v.info.model}{SOLNOTECLegacy.u8_1343}{deviceOwner(v.info)}{SOLNOTECLegacy.u8_1343}{v.info.did}{SOLNOTECLegacy.u8_1352}";
				}
				//拆分索引
				string index = string.Empty;
				// The text after the first comma becomes the index. For example, "abc,7" gives the
				// name "abc" and the index "7".
				int comma = name.IndexOf(',');
				if (comma >= 0)
				{
					index = name.Substring(comma + 1);
					name = name.Substring(0, comma);
				}
				//读取地图数据
				string map = m_Cloud.mapFile(v.info, name);
				//如果取地图文件失败
				if (string.IsNullOrEmpty(map))
				{
					onConsole?.Invoke(SOLNOTECLegacy.u8_1171 + v.Name + SOLNOTECLegacy.u8_1363);
					return;
				}
				//如果不是新格式
				if (index.Length > 0 && map.IndexOf(',') < 0)
				{
					//格式兼容性修复
					map = map + SOLNOTECLegacy.u8_1374 + index;
				}
				//读取到房间数组
				List<Tuple<int, string>> rooms = DreameMap.rooms(map, v.info.code, onConsole);
				// An empty or null room list leaves the rooms already stored unchanged.
				if (rooms != null && rooms.Count > 0)
				{
					//存储房间数组
					v.applyRooms(rooms);
				}
			}
			catch (Exception e)
			{
				onException?.Invoke(SOLNOTECLegacy.u8_1466, e);
			}
		}
		//收到推送
		private void onPublish(string did, JArray changes)
		{
			onConsole?.Invoke(SOLNOTECLegacy.u8_1384 + did);
			DreameVacuum device;
			lock (m_Mutex)
			{
				this.Devices.TryGetValue(did, out device);
			}
			// Pushes for devices not in the table are ignored.
			if (device == null)
			{
				return;
			}
			if (device.apply(changes) && !isUnreported(device))
			{
				onUpdate?.Invoke(device);
			}
		}
		//预定下次更新
		private void scheduleRenewal()
		{
			//计算有效期限
			long left = m_Cloud.session.expires - DateTimeOffset.UtcNow.ToUnixTimeSeconds() - 600;
			//计算保险时间
			int seconds = (int)Math.Max(60, Math.Min(left, 604800));
			lock (m_Mutex)
			{
				if (m_Disposing)
				{
					return;
				}
				m_Renewal?.Dispose();
				m_Renewal = new SOLNOTECTimer(onRenewal, seconds, false, false);
			}
		}
		//立即同步缓存
		private void syncCloud()
		{
			onConsole?.Invoke(SOLNOTECLegacy.u8_1401);
			lock (m_Mutex)
			{
				// m_Syncing blocks repeated requests until onRenewal runs. Within m_Delay of the
				// last refresh, renewal is deferred and the delay doubles up to 21600. For
				// example, with m_Delay 900 and a refresh 300 seconds ago, the timer is set to 601
				// and m_Delay becomes 1800.
				if (m_Disposing || m_Syncing)
				{
					return;
				}
				double elapsed = (DateTime.UtcNow - m_Refreshed).TotalSeconds;
				m_Syncing = true;
				if (elapsed < m_Delay)
				{
					m_Renewal?.Dispose();
					m_Renewal = new SOLNOTECTimer(onRenewal, (int)(m_Delay - elapsed) + 1, false, false);
					m_Delay = Math.Min(m_Delay * 2, 21600);
					return;
				}
			}
			// m_Refreshed starts at MinValue, so the first request is never deferred.
			ThreadPool.QueueUserWorkItem(renewalCallback);
		}
		//更新时的函数
		private void onRenewal()
		{
			onConsole?.Invoke(SOLNOTECLegacy.u8_1414);
			if (m_Disposing)
			{
				return;
			}
			lock (m_Mutex)
			{
				// m_Syncing is cleared before the network work, so errors that arrive during
				// renewal can schedule the next attempt.
				m_Refreshed = DateTime.UtcNow;
				m_Syncing = false;
			}
			lock (m_Locker)
			{
				if (m_Disposing)
				{
					return;
				}
				//尝试刷新访问令牌
				if (!m_Cloud.renew() && !m_Cloud.signIn(m_Password))
				{
					//如果正在释放
					if (m_Disposing)
					{
						return;
					}
					//报告服务器拒绝登录
					onError?.Invoke(SOLNOTECLegacy.u8_1404 + m_Cloud.lastError + SOLNOTECLegacy.u8_1412);
					wasRefused = m_Cloud.wasRefused;
					if (wasRefused)
					{
						onInvalidLogin?.Invoke();
					}
					lock (m_Mutex)
					{
						if (!m_Disposing)
						{
							m_Renewal?.Dispose();
							// After a failed renewal, it is retried in an hour, and
							// scheduleRenewal is not reached.
							m_Renewal = new SOLNOTECTimer(onRenewal, 3600, false, false);
						}
					}
					return;
				}
				//复位退避时间
				lock (m_Mutex)
				{
					// A successful renewal resets the syncCloud back-off to 900 seconds.
					m_Delay = 900;
				}
				syncStored();
				//读取设备清单
				foreach (var v in m_Cloud.readRobots(out _) ?? new List<DreameRobotInfo>())
				{
					//检查设备是否还在
					bool known;
					lock (m_Mutex)
					{
						known = this.Devices.ContainsKey(v.did);
					}
					//入库新设备
					applyRobot(v);
					//如果是设备刚刚首次上线
					if (!known)
					{
						DreameVacuum device;
						lock (m_Mutex)
						{
							this.Devices.TryGetValue(v.did, out device);
						}
						//读取新设备属性
						if (device != null)
						{
							ThreadPool.QueueUserWorkItem(_ => initDevice(device, false));
						}
					}
				}
				//重新连接推送
				foreach (var v in getDevices())
				{
					// Gives every broker the renewed session.
					initDevice(v);
				}
			}
			//预定下次更新
			scheduleRenewal();
		}
		//返回设备清单
		private List<DreameVacuum> getDevices()
		{
			lock (m_Mutex)
			{
				// Returns a copy so callers can iterate and do network work without holding
				// m_Mutex.
				return this.Devices.Values.ToList();
			}
		}
		//枚举属主编号
		private string deviceOwner(DreameRobotInfo v)
		{
			// When the robot lists no owner, the session user id is used.
			return v.owner.Length > 0 ? v.owner : m_Cloud.session.uid;
		}
		//释放客户端数据
		public override void Dispose()
		{
			onConsole?.Invoke(SOLNOTECLegacy.u8_1454);
			//立刻清理数据
			List<DreameMqtt> brokers;
			lock (m_Mutex)
			{
				// m_Disposing is set under the lock before anything is torn down. Brokers are
				// copied and cleared, then disposed outside the lock, so their callbacks cannot
				// deadlock on m_Mutex.
				m_Disposing = true;
				m_Reporter?.Dispose();
				m_Polling?.Dispose();
				m_Renewal?.Dispose();
				brokers = m_Brokers.Values.ToList();
				m_Brokers.Clear();
			}
			foreach (var v in brokers)
			{
				v.Dispose();
			}
			//关闭云服务
			m_Cloud.Dispose();
			base.Dispose();
		}
		//报告剩余设备
		private void onReportRemaining()
		{
			// Announces any device whose first full read has not finished within the report delay.
			foreach (var p in getDevices())
			{
				reportDevice(p);
			}
		}
		//告警代理
		private void onMessage(DreameVacuum v, string m)
		{
			onAlert?.Invoke(v, m);
		}
		//推送被拒绝
		private void onFault(string m)
		{
			onError?.Invoke(SOLNOTECLegacy.u8_1241 + m + SOLNOTECLegacy.u8_1494);
			// A refused push connection also requests a token resync, subject to the same
			// back-off.
			syncCloud();
		}
		//线程池回调
		private void renewalCallback(object v)
		{
			// Matches the thread-pool callback signature; the state argument is unused.
			onRenewal();
		}
	}
}
