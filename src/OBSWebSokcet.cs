/*
 * Drives an OBS WebSocket connection: Connect opens a ClientWebSocket and starts a background
 * thread running loop, which reassembles each text message and passes it to
 * WSocket_MessageReceived. That handler answers the server's op 0 Hello with an op 1 Identify,
 * raises onConnected on op 2, passes op 5 events to the delegate fields, and stores op 7 response
 * data in one field per request type. Outgoing requests go through SendRequest, which wraps them
 * as op 6 with a new GUID id and queues them through Send. Each Get method resets its wait handle,
 * sends, waits up to WS_TIMEOUT and returns the field the response filled.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Security;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace OBSWSNeo
{
    /// <summary>
    /// Callbacks and response handling run on the receive thread, while Send and the Get methods
    /// run on the caller's thread, so each result field is written by one thread and read by
    /// another after its wait handle is set. The socket field is static, so every instance uses,
    /// replaces and disposes the same connection.
    /// </summary>
    public class OBSWebSokcet : IDisposable
    {
        #region "Events define"
        /// <summary>
        /// Handlers are public delegate fields, not events: assigning with = replaces any handler,
        /// += chains them, and each is invoked on the receive thread inside a try/catch that prints
        /// the exception message instead of rethrowing.
        /// </summary>
        public delegate void onConnectedEvent();
        public delegate void onDisconnectedEvent();
        /// <summary>
        /// requestID is the GUID that SendRequest generated for the request; recordDirectory is the
        /// text of the response's recordDirectory value.
        /// </summary>
        public delegate void onGetRecordDirectoryEvent(string requestID, String recordDirectory);

        public delegate void onGetSceneListEvent(List<string> ItemList);
        /// <summary>
        /// Scene is the scene name SendRequest recorded for that request id, or an empty string
        /// when no entry exists.
        /// </summary>
        public delegate void onGetSourceListEvent(string Scene, List<SourceItem> ItemList);
        public delegate void onSceneTransitionEndedEvent(string transitionName);
        /// <summary>
        /// Status is the event's outputState string, passed through without parsing.
        /// </summary>
        public delegate void onStreamingStateChangedEvent(string Status);

        /// <summary>
        /// OnConnected Event
        /// </summary>
        public onConnectedEvent onConnected = null;

        /// <summary>
        /// OnDisconnect Event
        /// </summary>
        public onDisconnectedEvent onDisconnected = null;

        /// <summary>
        /// OnGetSceneList Event
        /// </summary>
        public onGetSceneListEvent onGetSceneList = null;

        /// <summary>
        /// OnGetSourceList Event
        /// </summary>
        public onGetSourceListEvent onGetSourceList = null;

        /// <summary>
        /// OnSceneTransitionEnded Event
        /// </summary>
        public onSceneTransitionEndedEvent onSceneTransitionEnded = null;

        /// <summary>
        /// OnStreamStateChange Event
        /// </summary>
        public onStreamingStateChangedEvent onStreamingStateChanged = null;

        /// <summary>
        /// OnGetRecordDirectory Event
        /// </summary>
        public onGetRecordDirectoryEvent onGetRecordDirectory = null;
        #endregion
        /// <summary>
        /// Five seconds (0 h, 0 min, 5 s); each Get method waits at most this long and then returns
        /// whatever its field holds, whether or not a response arrived.
        /// </summary>
        private System.TimeSpan WS_TIMEOUT = new System.TimeSpan(0,0,5);

        /// <summary>
        /// Static, so shared by every instance: Connect on one instance closes and replaces the
        /// socket another instance was using, and Dispose on any instance disposes it.
        /// </summary>
        private static ClientWebSocket wSocket;
        /// <summary>
        /// Outgoing messages waiting for the socket to be Open; Send drains it front first, and
        /// anything added while not connected waits until a later Send call finds the socket Open.
        /// </summary>
        private readonly List<string> sendDataList = new List<string>();
        /// <summary>
        /// Guards sendDataList and serialises socket sends; Send, SendRequest and the Hello reply
        /// all take it, and Monitor re-entry lets a holder call Send.
        /// </summary>
        private readonly object sendDataListSyncObject = new object();
        /// <summary>
        /// This thread runs loop(), which only receives. Sending happens on the caller's thread
        /// inside Send.
        /// </summary>
        private Thread receiveThread;
        /// <summary>
        /// Volatile so a write from Connect, Disconnect, Dispose or Send on another thread is seen
        /// by the receive loop at its next check.
        /// </summary>
        private volatile bool abortReceiveThread;

        /// <summary>
        /// WebSokcet Address
        /// </summary>
        public string Address { get; set; }

        /// <summary>
        /// WebSocket Password
        /// </summary>
        public string Password { get; set; }

        /// <summary>
        /// OBS-WebSocket Status
        /// </summary>
        public bool isConnected
        {
            get
            {
                // None, Connecting, CloseSent and the other non-Open states count as disconnected,
                // so Send queues instead of sending during the connect phase.
                return ((wSocket != null) && (wSocket.State == WebSocketState.Open));
            }
        }

        /// <summary>
        /// Maps a request id to the sceneName of a GetSceneItemList request, so the op 7 handler
        /// can tell onGetSourceList which scene the list belongs to.
        /// </summary>
        public Dictionary<string, string> RequestSourceData = new Dictionary<string, string>();
        /// <summary>
        /// Maps every request id SendRequest issues to its request type; only the op 6 branch of
        /// the message handler reads it.
        /// </summary>
        public Dictionary<string, string> RequestSourceID = new Dictionary<string, string>();

        public OBSWebSokcet()
        {
        }

        ~OBSWebSokcet()
        {
        }

        /// <summary>
        /// Sets the abort flag and disposes the socket without sending a close frame or raising
        /// onDisconnected; any exception is swallowed. The receive loop exits at its next check of
        /// the flag.
        /// </summary>
        public void Dispose()
        {
            try
            {
                abortReceiveThread = true;
                if (wSocket != null)
                {
                    wSocket.Dispose();
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// OBS-WebSocketハンドラの設定
        /// </summary>
        private void loop()
        {
            // A default CancellationToken can never be cancelled, so the connect, receive and send
            // calls that use this field end only by completing, failing or the socket closing.
            cancellationToken = new CancellationToken();

            // The loop exits when abort is set or the socket is null. While the socket is
            // connecting, it polls once per second; once it is closed or aborted (a failed connect
            // or a dropped connection), it calls Disconnect and exits.
            while (true && !abortReceiveThread && (wSocket != null))
            {
                try
                {
                    if (abortReceiveThread) break;
                    // Disconnect is called from this thread, so onDisconnected runs on the receive
                    // thread just before it exits.
                    if (wSocket.State == WebSocketState.Closed || wSocket.State == WebSocketState.Aborted)
                    {
                        Disconnect();
                        break;
                    }
                    if (wSocket.State != WebSocketState.Open)
                    {
                        // Covers None and Connecting; because of the one-second sleep, the first
                        // receive can start up to a second after the socket opens.
                        Thread.Sleep(1000);
                        continue;
                    }

                    // A fresh zeroed buffer is allocated for each message. The continuation loop
                    // below doubles it whenever a longer text message fills it.
                    var buffer = new byte[81290];
                    var receiveBuffer = new ArraySegment<byte>(buffer);
                    Array.Clear(buffer, 0, buffer.Length);
                    // Blocks the receive thread until a frame arrives. If wSocket is null the ?.
                    // yields a null result and the next line throws; that, like any receive
                    // failure, is swallowed by the outer catch and the loop re-checks the state.
                    var result = wSocket?.ReceiveAsync(receiveBuffer, cancellationToken).ConfigureAwait(false).GetAwaiter().GetResult();
                    // On a server close frame the close handshake is started without waiting for
                    // it, then Disconnect raises onDisconnected and the thread exits.
                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        try
                        {
                            wSocket?.CloseAsync(WebSocketCloseStatus.NormalClosure, "OK", CancellationToken.None);
                        }
                        catch { }
                        Disconnect();
                        break;
                    }

                    // Binary frames are read and discarded; text frames are accumulated until
                    // EndOfMessage.
                    if (result.MessageType != WebSocketMessageType.Binary)
                    {
                        var receiveCount = result.Count;
                        while (result.EndOfMessage == false)
                        {
                            // Example: a first read that fills all 81290 bytes without
                            // EndOfMessage gives receiveCount 81290, so the buffer grows to 162580
                            // and the next read targets bytes 81290 to 162579; Array.Resize keeps
                            // the bytes already received, and a shorter read just continues into
                            // the unused tail.
                            if (receiveCount >= buffer.Length) Array.Resize(ref buffer, buffer.Length * 2);
                            receiveBuffer = new ArraySegment<byte>(buffer, receiveCount, buffer.Length - receiveCount);
                            result = wSocket?.ReceiveAsync(receiveBuffer, CancellationToken.None).ConfigureAwait(false).GetAwaiter().GetResult();
                            receiveCount += result.Count;
                        }
                        // Handler failures are printed or swallowed so one bad message cannot stop
                        // the loop.
                        try
                        {
                            // Only the receiveCount bytes received are decoded.
                            WSocket_MessageReceived(this, System.Text.Encoding.UTF8.GetString(buffer, 0, receiveCount));
                        }
                        catch { }
                    }
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// OBSWebSocketハンドラの送信
        /// </summary>
        /// <param name="Data">送信するデータ</param>
        public void Send(string Data)
        {
            // The whole call holds sendDataListSyncObject, so the queue and the socket are used by
            // one thread at a time; callers that already hold it enter again.
            lock (sendDataListSyncObject)
            {
                // Data is queued first and the loop drains front to back, so anything left from
                // earlier calls goes out before it; when the socket is not Open nothing is sent
                // and Data stays queued.
                sendDataList.Add(Data);
                while ((sendDataList.Count > 0) && isConnected)
                {
                    string sd = null;
                    lock (sendDataListSyncObject)
                    {
                        sd = sendDataList[0];
                        // Remove drops the first equal string, which is the entry just read at
                        // index 0. The item leaves the queue before sending, so a failed send is
                        // not retried.
                        sendDataList.Remove(sd);
                    }
                    if (sd != null)
                    {
                        try
                        {
                            var byteRequest = new ArraySegment<byte>(System.Text.Encoding.UTF8.GetBytes(sd));
                            // Send blocks synchronously until this frame is written.
                            wSocket.SendAsync(byteRequest, WebSocketMessageType.Text, true, cancellationToken).ConfigureAwait(false).GetAwaiter().GetResult();
                        }
                        catch (ObjectDisposedException)
                        {
                            // A disposed socket also stops the receive loop at its next check; the
                            // remaining items stay queued.
                            abortReceiveThread = true;
                            break;
                        }
                        catch (Exception)
                        {
                            // Any other send failure ends this drain; later items wait for the
                            // next Send call.
                            break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Connect to OBS-WebSocket
        /// </summary>
        public void Connect()
        {
            try
            {
                // Reconnecting tears down the previous socket and thread and drops unsent
                // messages; on the first Connect the queue is kept, so messages sent before
                // connecting go out ahead of the Identify reply once the socket is Open.
                if (wSocket != null)
                {
                    try
                    {
                        abortReceiveThread = true;
                        // Close is started without waiting for it; any exception from closing,
                        // disposing or aborting the old thread is swallowed.
                        wSocket?.CloseAsync(WebSocketCloseStatus.NormalClosure, "closed", System.Threading.CancellationToken.None);
                        wSocket?.Dispose();
                        receiveThread?.Abort();
                    }
                    catch
                    {
                    }
                    lock (sendDataListSyncObject)
                    {
                        sendDataList.Clear();
                    }
                }
                // The new socket is stored before the thread starts, so the loop's first check
                // finds it in the None state and polls.
                wSocket = new ClientWebSocket();
                // Cleared after the teardown above set it, so the new receive thread is not
                // stopped at once.
                abortReceiveThread = false;
                receiveThread = new Thread(loop);
                // A background thread does not keep the process alive on its own.
                receiveThread.IsBackground = true;
                receiveThread.Priority = ThreadPriority.Normal;
                receiveThread.Start();
                // Address is parsed only after the receive thread starts; a null or malformed
                // address throws here and is printed by the catch below.
                var uri = new Uri(Address);
                // ConnectAsync is not awaited, so Connect returns while the socket is still
                // connecting. The receive loop polls until the state becomes Open, and onConnected
                // fires only after the server's op 2 Identified message. A failed connect is
                // printed, and the receive loop then calls Disconnect.
                wSocket.ConnectAsync(uri, cancellationToken).ContinueWith(t => Console.WriteLine(t.Exception.InnerException.Message), TaskContinuationOptions.OnlyOnFaulted);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
        }
        CancellationToken cancellationToken;
        /// <summary>
        /// Last replay buffer outputActive value: written by the op 7 branch, reset to false by the
        /// op 6 branch, read by GetReplayBufferStatus.
        /// </summary>
        private bool outputActive;
        /// <summary>
        /// Last studioModeEnabled value: written by the op 7 branch, reset to false by the op 6
        /// branch, read by GetStudioModeEnabled.
        /// </summary>
        private bool studioModeEnabled;

        /// <summary>
        /// Disconnect from OBS
        /// </summary>
        public void Disconnect()
        {
            try
            {
                // The abort flag, Close and Dispose happen only while the socket is open.
                // onDisconnected fires in every case, including when the receive loop calls this
                // after the server has closed.
                if ((wSocket != null) && isConnected)
                {
                    try
                    {
                        abortReceiveThread = true;
                        wSocket?.CloseAsync(WebSocketCloseStatus.NormalClosure, "closed", CancellationToken.None);
                        wSocket?.Dispose();
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine(e.Message);
                    }
                }

                try
                {
                    if (onDisconnected != null) onDisconnected();
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.Message);
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
            }
        }

        /// <summary>
        /// Runs on the receive thread for each complete text message. The payload's op field
        /// selects the branch; other ops are ignored, and any exception, from bad JSON or a missing
        /// field, is printed by the outer catch.
        /// </summary>
        private void WSocket_MessageReceived(object sender, string Message)
        {
            //// 受信したJSONを解析
            try
            {
                JObject json = JsonConvert.DeserializeObject<JObject>(Message);

                // A missing op makes this cast throw, which ends in the catch below.
                int op = (int)json["op"];

                switch (op)
                {
                    case 0: // Opcode 0→WebSocketServerから「Hello」メッセージ受信
                        JObject identify = new JObject();
                        JObject d = (JObject)json["d"];
                        string SendText;
                        // Authentication is answered only when the Hello carries an authentication
                        // object; otherwise Identify goes out without one.
                        if (d.ContainsKey("authentication"))
                        {  // パスワードの応答処理を行う
                            JObject AuthenticationCode = (JObject)d["authentication"];
                            string salt = (string)AuthenticationCode["salt"];
                            string challenge = (string)AuthenticationCode["challenge"];
                            // A null Password concatenates as an empty string, so the secret is
                            // then the salt alone.
                            string secret = Password + salt;
                            SHA256 sha256 = new SHA256CryptoServiceProvider();
                            byte[] secretBytes = Encoding.UTF8.GetBytes(secret);
                            // Two rounds: base64(SHA-256(password + salt)) gives the secret, then
                            // base64(SHA-256(secret + challenge)) is the value sent as
                            // authentication.
                            string secret_currentRequest = Convert.ToBase64String(sha256.ComputeHash(secretBytes));
                            secret_currentRequest += challenge;
                            var data = Encoding.UTF8.GetBytes(secret_currentRequest);
                            string secret_WebSocket = Convert.ToBase64String(sha256.ComputeHash(data));
                            identify["authentication"] = secret_WebSocket;
                        }
                        // The subscription value is fixed; only StreamStateChanged and
                        // SceneTransitionEnded are acted on in the op 5 branch.
                        identify["rpcVersion"] = 1;
                        identify["eventSubscriptions"] = 255;
                        SendText = new JObject
                        {
                            { "op",1 },
                            { "d",identify }
                        }.ToString();
                        // Sending here blocks the receive thread until the Identify frame is
                        // written; anything already queued goes out ahead of it.
                        lock (sendDataListSyncObject)
                        {
                            Send(SendText);
                        }
                        break;
                    case 2: // Opcode2 → WebSocketから認証OK通知
                        // onConnected runs on the receive thread, so a Get method called from it
                        // blocks the thread that must deliver the response; the call then waits
                        // the full WS_TIMEOUT and returns the old field value.
                        if (onConnected != null)
                        {
                            try
                            {
                                onConnected();
                            }
                            catch (Exception e)
                            {
                                Console.WriteLine(e.Message);
                            }
                        }
                        break;
                    case 5: // Opcode5 → OBSでのイベント発生通知
                        JObject d2 = (JObject)json["d"];
                        // Events without eventType are skipped; eventData may be absent, leaving
                        // EventData null, so a matching handler call below throws and the
                        // exception is printed.
                        if (!d2.ContainsKey("eventType")) { break; }
                        JObject EventData = null;
                        if (d2.ContainsKey("eventData")) EventData = (JObject)d2["eventData"];
                        // Only these two event types are handled; all others are ignored.
                        switch ((string)d2["eventType"])
                        {
                            case "StreamStateChanged":
                                if (onStreamingStateChanged != null)
                                {
                                    try
                                    {
                                        onStreamingStateChanged((string)EventData["outputState"]);
                                    }
                                    catch (Exception e)
                                    {
                                        Console.WriteLine(e.Message);
                                    }
                                }
                                break;
                            case "SceneTransitionEnded":
                                if (onSceneTransitionEnded != null)
                                {
                                    try
                                    {
                                        onSceneTransitionEnded((string)EventData["transitionName"]);
                                    }
                                    catch (Exception e)
                                    {
                                        Console.WriteLine(e.Message);
                                    }
                                }
                                break;
                        }
                        break;
                    case 6: // Opcode 6 → OBSリクエストのrequestID取得
                        JObject d3 = (JObject)json["d"];
                        // Only ids recorded by SendRequest are acted on; for the matched type the
                        // result field goes back to its empty value (empty list or object, false,
                        // null or -1) and the waiting Get method is released, so it returns that
                        // value instead of waiting out the timeout.
                        if (RequestSourceID.ContainsKey((string)d3["requestId"]))
                        {
                            switch (RequestSourceID[(string)d3["requestId"]])
                            {
                                // SceneList is not reset here. Only the wait is released.
                                case "GetSceneList": // GetSceneList
                                    stayGetSceneList.Set();
                                    break;
                                case "GetSceneItemList":
                                    sceneItemList = new List<SourceItem>();
                                    stayGetSceneItemList.Set();
                                    break;
                                case "GetInputSettings":
                                    InputSettings = new JObject();
                                    stayGetInputSettings.Set();
                                    break;
                                case "GetReplayBufferStatus":
                                    outputActive = false; 
                                    stayGetReplayBufferStatus.Set();
                                    break;
                                case "GetStudioModeEnabled":
                                    studioModeEnabled = false;
                                    stayGetStudioModeEnabled.Set();
                                    break;
                                case "GetCurrentProgramScene":
                                    currentProgramScene = null;
                                    stayGetCurrentProgramScene.Set();
                                    break;
                                case "GetCurrentSceneTransition":
                                    currentSceneTransition = null;
                                    stayGetCurrentSceneTransition.Set();
                                    break;
                                case "GetSceneTransitionList":
                                    listTransitions = new List<string>();
                                    stayGetSceneTransitionList.Set();
                                    break;
                                case "GetSourceFilterList":
                                    sourceFilterList = new List<string>();
                                    stayGetSourceFilterList.Set();
                                    break;
                                case "GetRecordDirectory":
                                    RecordDirectory = null;
                                    stayGetRecordDirectory.Set();
                                    break;
                                case "GetSceneItemId":
                                    SceneItemId = -1;
                                    stayGetSceneItemId.Set();
                                    break;
                            }
                        }
                        break;
                    case 7: // Opcode 7 → OBSリクエスト応答情報
                        JObject d4 = (JObject)json["d"];
                        // Messages without requestStatus are ignored. Responses are matched by
                        // requestType, not requestId, so overlapping requests of one type share
                        // one result field and one wait handle, and the last response processed
                        // wins.
                        if (!d4.ContainsKey("requestStatus")) { break; }
                        // Types with no case here, such as the Set, Start, Stop, Save and
                        // SendStreamCaption requests, are ignored.
                        switch ((string)d4["requestType"]) //処理別で分岐
                        {
                            case "GetSceneList":
                                List<string> responseL = new List<string>();
                                bool responseFlag = false;
                                try
                                {
                                    // When responseData is absent this cast chain throws; finally
                                    // still releases GetSceneList, which then returns the previous
                                    // list, and the exception reaches the outer catch, so
                                    // onGetSceneList is not raised.
                                    JArray scenes = (JArray)((JObject)d4["responseData"])["scenes"];
                                    foreach (JObject scene in scenes)
                                    {
                                        responseL.Add(scene["sceneName"].ToString());
                                    }
                                    // The same list instance is returned by GetSceneList and
                                    // passed to onGetSceneList, so a change made by either is seen
                                    // by the other.
                                    SceneList = new List<string>(responseL);
                                    responseFlag = true;
                                }
                                finally
                                {
                                    stayGetSceneList.Set();
                                }
                                if (responseFlag)
                                {
                                    if (onGetSceneList != null)
                                    {
                                        try
                                        {
                                            onGetSceneList(SceneList);
                                        }
                                        catch (Exception e)
                                        {
                                            Console.WriteLine(e.Message);
                                        }
                                    }
                                }
                                break;
                            case "GetSceneItemList":
                                List<SourceItem> responseS = new List<SourceItem>();
                                bool responseFlagS = false;
                                try
                                {
                                    foreach (JObject item in (JArray)((JObject)d4["responseData"])["sceneItems"])
                                    {
                                        SourceItem SI = new SourceItem();
                                        // When an item has no inputKind the cast gives null, so
                                        // SourceType is null rather than empty.
                                        SI.SourceType = (string)item["inputKind"];
                                        SI.SourceName = (string)item["sourceName"];
                                        responseS.Add(SI);
                                    }
                                    // GetSceneItemList gets a copy while onGetSourceList gets
                                    // responseS itself, so the handler's changes do not reach the
                                    // returned list.
                                    sceneItemList = new List<SourceItem>(responseS);
                                    responseFlagS = true;
                                }
                                finally
                                {
                                    stayGetSceneItemList.Set();
                                }
                                if (responseFlagS)
                                {
                                    if (onGetSourceList != null)
                                    {
                                        try
                                        {
                                            string Scene = RequestSourceData.ContainsKey((string)d4["requestId"]) ? RequestSourceData[(string)d4["requestId"]] : "";
                                            onGetSourceList(Scene, responseS);
                                        }
                                        catch (Exception e)
                                        {
                                            Console.WriteLine(e.Message);
                                        }
                                    }
                                }
                                break;
                            case "GetInputSettings":
                                try
                                {
                                    // The inputSettings object is stored as is and handed by
                                    // reference to GetInputSettings callers; a missing
                                    // responseData throws and leaves the previous object.
                                    JObject InputSettingsData = (JObject)((JObject)d4["responseData"])["inputSettings"];
                                    InputSettings = InputSettingsData;
                                }
                                finally
                                {
                                    stayGetInputSettings.Set();
                                }
                                break;
                            case "GetReplayBufferStatus":
                                try
                                {
                                    // A missing outputActive makes the cast throw, so after
                                    // finally releases the waiter GetReplayBufferStatus returns
                                    // the previous value.
                                    bool replayBufferStatus = (bool)((JObject)d4["responseData"])["outputActive"];
                                    outputActive = replayBufferStatus;
                                }
                                finally
                                {
                                    stayGetReplayBufferStatus.Set();
                                }
                                break;
                            case "GetStudioModeEnabled":
                                try
                                {
                                    studioModeEnabled = (bool)((JObject)d4["responseData"])["studioModeEnabled"];
                                }
                                finally
                                {
                                    stayGetStudioModeEnabled.Set();
                                }
                                break;
                            case "GetCurrentProgramScene":
                                try
                                {
                                    string currentProgramSceneName = (string)((JObject)d4["responseData"])["currentProgramSceneName"];
                                    currentProgramScene = currentProgramSceneName;
                                }
                                finally
                                {
                                    stayGetCurrentProgramScene.Set();
                                }
                                break;
                            case "GetCurrentSceneTransition":
                                try
                                {
                                    string transitionName = (string)((JObject)d4["responseData"])["transitionName"];
                                    currentSceneTransition = transitionName;
                                }
                                finally
                                {
                                    stayGetCurrentSceneTransition.Set();
                                }
                                break;
                            case "GetSceneTransitionList":
                                try
                                {
                                    JArray listTransition = (JArray)((JObject)d4["responseData"])["transitions"];
                                    // The list is replaced before filling, so
                                    // GetSceneTransitionList returns a fresh instance; an entry
                                    // without transitionName adds null.
                                    listTransitions = new List<string>();
                                    foreach (JObject transition in listTransition)
                                    {
                                        listTransitions.Add((string)transition["transitionName"]);
                                    }
                                }
                                finally
                                {
                                    stayGetSceneTransitionList.Set();
                                }
                                break;
                            case "GetSourceFilterList":
                                try
                                {
                                    JArray listSourceFilter = (JArray)((JObject)d4["responseData"])["filters"];
                                    // Same pattern as transitions: a fresh list per response,
                                    // filled from each filter's filterName.
                                    sourceFilterList = new List<string>();
                                    foreach (JObject filter in listSourceFilter)
                                    {
                                        sourceFilterList.Add((string)filter["filterName"]);
                                    }
                                }
                                finally
                                {
                                    stayGetSourceFilterList.Set();
                                }
                                break;
                            case "GetRecordDirectory":
                                string responseDirectory = null;
                                try
                                {
                                    // ToString on a string value yields its raw text; a missing
                                    // recordDirectory throws, which leaves RecordDirectory
                                    // unchanged and skips the callback below.
                                    responseDirectory = ((JObject)d4["responseData"])["recordDirectory"].ToString();
                                    RecordDirectory = responseDirectory;
                                }
                                finally
                                {
                                    stayGetRecordDirectory.Set();
                                }
                                // Raised only after a successful parse, with the request id so a
                                // caller can match it to the request it issued.
                                if (onGetRecordDirectory != null)
                                {
                                    try
                                    {
                                        string requestID = (string)d4["requestId"];
                                        onGetRecordDirectory(requestID, responseDirectory);
                                    }
                                    catch(Exception e)
                                    {
                                        Console.WriteLine(e.Message);
                                    }
                                }
                                break;
                            case "GetSceneItemId":
                                try
                                {
                                    // A missing sceneItemId makes the cast throw, so
                                    // GetSceneItemId then returns the previous id.
                                    int sceneItemId = (int)((JObject)d4["responseData"])["sceneItemId"];
                                    SceneItemId = sceneItemId;
                                }
                                finally
                                {
                                    stayGetSceneItemId.Set();
                                }
                                break;
                        }
                        break;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
        }
        /// <summary>
        /// OBSリクエストの送信
        /// </summary>
        public void SendRequest(string RequestType, JObject RequestData = null)
        {
            // Builds the op 6 envelope with a new GUID requestId and records the type before
            // queuing; it returns without waiting, and the message goes out only if the socket is
            // Open now or on a later Send.
            JObject d = new JObject();
            d["requestType"] = RequestType;
            d["requestId"] = System.Guid.NewGuid().ToString();
            // With RequestData null no requestData member is sent.
            if (RequestData != null) d["requestData"] = RequestData;
            JObject j = new JObject
            {
                { "op",6 },//Op 6 のリクエストコード
                { "d",d }
            };
            // Only GetSceneItemList records its scene name, and for it RequestData must be
            // non-null, or this line throws a NullReferenceException to the caller.
            if (RequestType == "GetSceneItemList")
            {
                RequestSourceData[(string)d["requestId"]] = (string)RequestData["sceneName"];
            }
            // Recorded before sending so the op 6 branch of the handler can find the type for this
            // id.
            RequestSourceID[(string)d["requestId"]] = RequestType;
            string SendText = j.ToString();
            lock (sendDataListSyncObject)
            {
                Send(SendText);
            }
        }
        /// <summary>
        /// One scene item from a GetSceneItemList response: SourceType comes from inputKind and
        /// SourceName from sourceName; both start as empty strings.
        /// </summary>
        public class SourceItem
        {
            public string SourceType = "";
            public string SourceName = "";
        }

        /// <summary>
        /// Set by the op 6 or op 7 branch for GetInputSettings; reset by GetInputSettings before
        /// each request.
        /// </summary>
        private ManualResetEventSlim stayGetInputSettings = new ManualResetEventSlim(false);
        /// <summary>
        /// Returned as is after the wait; on timeout this is still the object from the previous
        /// response.
        /// </summary>
        private JObject InputSettings = new JObject();

        /// <summary>
        /// 入力設定の取得
        /// </summary>
        public JObject GetInputSettings(string SourceName)
        {
            // Reset comes before the request so a response arriving before Wait still leaves the
            // handle set; resetting after sending could erase that signal.
            stayGetInputSettings.Reset();
            JObject d = new JObject();
            d["inputName"] = SourceName;
            SendRequest("GetInputSettings", d);

            // The bool from Wait is ignored, so a timeout, including when the socket is not Open
            // and the request sits queued, returns the previous InputSettings after 5 seconds.
            stayGetInputSettings.Wait(WS_TIMEOUT);
            return InputSettings;

        }
        /// <summary>
        /// テキストデータの送信
        /// </summary>
        /// <param name="SourceName">テキストソース名</param>
        /// <param name="TextData">テキストデータ</param>
        public void SendTextData(string SourceName, string TextData)
        {
            // Builds SetInputSettings with only a text member; SendSetting builds the same request
            // for any settings object.
            JObject d = new JObject();
            JObject ims = new JObject();
            ims["text"] = TextData;
            d["inputName"] = SourceName;
            d["inputSettings"] = ims;
            d["?overlay"] = true;
            SendRequest("SetInputSettings", d);
        }

        /// <summary>
        /// シーンの変更要求
        /// </summary>
        /// <param name="ScheneName">変更シーン名</param>
        public void SetCurrentScene(string ScheneName)
        {
            // Sends the same request as SetCurrentProgramScene.
            JObject d = new JObject();
            d["sceneName"] = ScheneName;
            SendRequest("SetCurrentProgramScene", d);
        }

        /// <summary>
        /// プレビューシーンの変更
        /// </summary>
        /// <param name="ScheneName">変更シーン名</param>
        public void SetPreviewScene(string ScheneName)
        {
            // Sends the same request as SetCurrentPreviewScene.
            JObject d = new JObject();
            d["sceneName"] = ScheneName;
            SendRequest("SetCurrentPreviewScene", d);
        }
        /// <summary>
        /// テロップへのテキスト送信
        /// </summary>
        public void SendCaptionData(string TextData)
        {
            // No response is awaited, and the op 7 branch has no case for this request type.
            JObject d = new JObject();
            d["captionText"] = TextData;
            SendRequest("SendStreamCaption", d);
        }

        public void SendSetting(string SourceName, JObject Paramatera)
        {
            // Paramatera becomes the inputSettings object unchanged, with ?overlay set to true as
            // in SendTextData; SetInputSettings forwards here.
            JObject d = new JObject();
            d["inputName"] = SourceName;
            d["inputSettings"] = Paramatera;
            d["?overlay"] = true;
            SendRequest("SetInputSettings", d);
        }
        public void SetInputSettings(string SourceName, JObject prop)
        {
            SendSetting(SourceName, prop);
        }
        /// <summary>
        /// ソースフィルターの有効化または無効化
        /// </summary>
        /// <param name="SourceName">フィルターを適用するソース名</param>
        /// <param name="filterEnabled">フィルターの有効化または無効化</param>
        public void SetSourceFilterEnabled(string SourceName, string filterName, bool filterEnabled)
        {
            // filterEnabled is sent as a JSON boolean; no response is awaited.
            JObject d = new JObject();
            d["sourceName"] = SourceName;
            d["filterName"] = filterName;
            d["filterEnabled"] = filterEnabled;
            SendRequest("SetSourceFilterEnabled", d);
        }
        public void SetSceneItemEnabled(string sceneName, int sceneItemId, bool sceneItemEnabled)
        {
            // sceneItemId is the numeric id, which GetSceneItemId can look up from a source name.
            JObject d = new JObject();
            d["sceneName"] = sceneName;
            d["sceneItemId"] = sceneItemId;
            d["sceneItemEnabled"] = sceneItemEnabled;
            SendRequest("SetSceneItemEnabled", d);
        }
        private ManualResetEventSlim stayGetRecordDirectory = new ManualResetEventSlim(false);
        /// <summary>
        /// Starts as an empty string and becomes null when the op 6 branch resets it.
        /// </summary>
        private string RecordDirectory = "";
        public String GetRecordDirectory()
        {
            stayGetRecordDirectory.Reset();
            JObject d = new JObject();
            SendRequest("GetRecordDirectory", d);

            // Returns the previous directory on timeout; onGetRecordDirectory delivers the same
            // value when the response is parsed.
            stayGetRecordDirectory.Wait(WS_TIMEOUT);
            return RecordDirectory;
        }

        private ManualResetEventSlim stayGetSceneItemId = new ManualResetEventSlim(false);
        /// <summary>
        /// -1 marks no id: it is both the start value and the value the op 6 branch resets to.
        /// </summary>
        private int SceneItemId = -1;
        
        /// <summary>
        /// searchOffset is the number of matches to skip; the default 0 gives the first match and
        /// -1 the last. The method returns -1 when an op 6 echo has reset the result, and the
        /// previous ID when the wait times out.
        /// </summary>
        public int GetSceneItemId(string sceneName, string sourceName, int searchOffset = 0)
        {
            stayGetSceneItemId.Reset();
            JObject d = new JObject();
            d["sceneName"] = sceneName;
            d["sourceName"] = sourceName;
            d["searchOffset"] = searchOffset;
            SendRequest("GetSceneItemId", d);
            stayGetSceneItemId.Wait(WS_TIMEOUT);
            return SceneItemId;
        }

        private ManualResetEventSlim stayGetSceneList = new ManualResetEventSlim(false);
        /// <summary>
        /// Starts empty; each response replaces the list instead of changing it, so a list already
        /// returned changes only if a caller or onGetSceneList handler changes it.
        /// </summary>
        private List<string> SceneList = new List<string>();
        /// <summary>
        /// シーンリストの取得
        /// </summary>
        public List<string> GetSceneList()
        {
            stayGetSceneList.Reset();
            JObject d = new JObject();
            SendRequest("GetSceneList", d);

            stayGetSceneList.Wait(WS_TIMEOUT);
            return SceneList;
        }

        private ManualResetEventSlim stayGetSceneItemList = new ManualResetEventSlim(false);
        /// <summary>
        /// Starts empty and is replaced by a new list on each response or op 6 reset.
        /// </summary>
        private List<SourceItem> sceneItemList = new List<SourceItem>();
        /// <summary>
        /// シーンアイテムの取得
        /// </summary>
        /// <param name="sceneName">シーン名</param>
        public List<SourceItem> GetSceneItemList(string sceneName)
        {
            // SendRequest also stores this scene name in RequestSourceData, tying the response to
            // its scene for onGetSourceList.
            stayGetSceneItemList.Reset();
            JObject d = new JObject();
            d["sceneName"] = sceneName;
            SendRequest("GetSceneItemList", d);

            stayGetSceneItemList.Wait(WS_TIMEOUT);
            return sceneItemList;
        }

        private ManualResetEventSlim stayGetSceneTransitionList = new ManualResetEventSlim(false);
        /// <summary>
        /// Replaced by a new list on each response or op 6 reset, never cleared in place.
        /// </summary>
        private List<string> listTransitions = new List<string>();
        /// <summary>
        /// トランジションリストの取得
        /// </summary>
        public List<string> GetSceneTransitionList()
        {
            stayGetSceneTransitionList.Reset();
            JObject d = new JObject();
            SendRequest("GetSceneTransitionList", d);

            stayGetSceneTransitionList.Wait(WS_TIMEOUT);
            return listTransitions;
        }

        private ManualResetEventSlim stayGetReplayBufferStatus = new ManualResetEventSlim(false);
        /// <summary>
        /// Replayバッファの開始状態を取得
        /// </summary>
        public bool GetReplayBufferStatus()
        {
            stayGetReplayBufferStatus.Reset();
            JObject d = new JObject();
            SendRequest("GetReplayBufferStatus", d);

            stayGetReplayBufferStatus.Wait(WS_TIMEOUT);
            // On timeout returns the last stored value, which is false before any response.
            return outputActive;

        }

        private ManualResetEventSlim stayGetStudioModeEnabled = new ManualResetEventSlim(false);
        /// <summary>
        /// スタジオモードのプレビューが有効か否かを取得
        /// </summary>
        public bool GetStudioModeEnabled()
        {
            stayGetStudioModeEnabled.Reset();
            JObject d = new JObject();
            SendRequest("GetStudioModeEnabled", d);

            stayGetStudioModeEnabled.Wait(WS_TIMEOUT);
            // On timeout returns the last stored value, which is false before any response.
            return studioModeEnabled;

        }

        private ManualResetEventSlim stayGetSourceFilterList = new ManualResetEventSlim(false);
        private List<string> sourceFilterList = new List<string>();
        /// <summary>
        /// リストソースフィルターの取得
        /// </summary>
        public List<string> GetSourceFilterList(string sourceName)
        {
            stayGetSourceFilterList.Reset();
            JObject d = new JObject();
            d["sourceName"] = sourceName;
            SendRequest("GetSourceFilterList", d);

            stayGetSourceFilterList.Wait(WS_TIMEOUT);
            return sourceFilterList;
        }

        private ManualResetEventSlim stayGetCurrentProgramScene = new ManualResetEventSlim(false);
        /// <summary>
        /// Starts as an empty string; the op 6 branch sets it to null.
        /// </summary>
        private string currentProgramScene = "";
        /// <summary>
        /// プログラムシーンの取得
        /// </summary>
        public string GetCurrentProgramScene()
        {
            stayGetCurrentProgramScene.Reset();
            JObject d = new JObject();
            SendRequest("GetCurrentProgramScene", d);

            stayGetCurrentProgramScene.Wait(WS_TIMEOUT);
            return currentProgramScene;

        }

        private ManualResetEventSlim stayGetCurrentSceneTransition = new ManualResetEventSlim(false);
        /// <summary>
        /// Starts as an empty string; the op 6 branch sets it to null.
        /// </summary>
        private string currentSceneTransition = "";
        /// <summary>
        /// 現在のトランジションの取得
        /// </summary>
        public string GetCurrentSceneTransition()
        {
            stayGetCurrentSceneTransition.Reset();
            JObject d = new JObject();
            SendRequest("GetCurrentSceneTransition", d);

            stayGetCurrentSceneTransition.Wait(WS_TIMEOUT);
            return currentSceneTransition;

        }
        /// <summary>
        /// プレビューシーンを設定
        /// </summary>
        public void SetCurrentPreviewScene(string sceneName)
        {
            // Sends the same request as SetPreviewScene.
            JObject d = new JObject();
            d["sceneName"] = sceneName;
            SendRequest("SetCurrentPreviewScene", d);
        }
        /// <summary>
        /// プログラムシーンを設定
        /// </summary>
        public void SetCurrentProgramScene(string sceneName)
        {
            // Sends the same request as SetCurrentScene.
            JObject d = new JObject();
            d["sceneName"] = sceneName;
            SendRequest("SetCurrentProgramScene", d);
        }
        /// <summary>
        /// トランジションの設定
        /// </summary>
        public void SetCurrentSceneTransition(string transitionName)
        {
            // Names can be taken from GetSceneTransitionList; no response is awaited.
            JObject d = new JObject();
            d["transitionName"] = transitionName;
            SendRequest("SetCurrentSceneTransition", d);
        }

        public void SetMediaInputCursor(string inputName, int mediaCursor)
        {
            // mediaCursor is sent as the integer given; no response is awaited.
            JObject d = new JObject();
            d["inputName"] = inputName;
            d["mediaCursor"] = mediaCursor;
            SendRequest("SetMediaInputCursor", d);
        }

        public void StartReplayBuffer()
        {
            // Replay buffer commands send an empty requestData object and are not awaited;
            // GetReplayBufferStatus reports whether the buffer is active.
            JObject d = new JObject();
            SendRequest("StartReplayBuffer", d);
        }
        public void StopReplayBuffer()
        {
            JObject d = new JObject();
            SendRequest("StopReplayBuffer", d);
        }
        public void SaveReplayBuffer()
        {
            JObject d = new JObject();
            SendRequest("SaveReplayBuffer", d);
        }
        public void StartStream()
        {
            // Stream start and stop are not awaited; the resulting state arrives through
            // onStreamingStateChanged when the StreamStateChanged event comes in.
            JObject d = new JObject();
            SendRequest("StartStream", d);
        }
        public void StopStream()
        {
            JObject d = new JObject();
            SendRequest("StopStream", d);
        }

    }
}
