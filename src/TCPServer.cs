using System;
using System.Collections;
using System.Text;
using System.ComponentModel;
using System.Threading;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.IO;
using System.Timers;
using System.Runtime.InteropServices;

namespace NetworkServerComunication
{
    /// <summary>
    /// Accepts TCP clients on a background thread and exchanges messages framed by a 4-byte length
    /// prefix. Callers are notified through the events below.
    /// </summary>
    public class TCPServer : Component
    {

        #region Class State Object
        /// <summary>
        /// Estructura o Clase que guarda los datos asociados a la conexion de un cliente
        /// </summary>
        public class StateObject
        {
            // Size of receive buffer.  
            public const int BufferSize = 100;

            //IP Cliente
            public IPEndPoint EndPoint;

            // Client socket.  
            public Socket Socket = null;

            // Tamaño asociado a los Datos recibidos del StateObject  
            public UInt32 TransferSize = 0;

            // Buffer asociado al cliente  
            public byte[] Buffer = new byte[BufferSize];

            // Memory Stream asociado al cliente  
            public MemoryStream ms = new MemoryStream();

            // Bytes de longitud ya recibidos del StateObject  
            public int HeaderReceived = 0;
        }
        #endregion

        #region Delegates Declarations
        /// <summary>
        /// Delegado de funcion asociada al Evento de conexion exitosa de un cliente.
        /// </summary>
        public delegate void OnConnectDelegate(Object Sender, System.Net.EndPoint Client);
        /// <summary>
        /// Delegado de funcion asociada al Evento de datos recibido desde un cliente
        /// </summary>
        public delegate void OnDataReceivedDelegate(Object Sender, byte[] Data, StateObject clientState);
        /// <summary>
        /// Delegado de funcion asociada al Evento de datos enviados hacia cliente.
        /// </summary>
        public delegate void OnDataSentDelegate(Object Sender, int NumBytesSent);
        /// <summary>
        /// Delegado de funcion asociada al Evento de desconexion del cliente.
        /// </summary>
        public delegate void OnDisconnectDelegate(Object Sender, System.Net.IPEndPoint Client);
        /// <summary>
        /// Delegado de funcion asociada al Evento de Error en la conexion al cliente.
        /// </summary>
        public delegate void OnErrorDelegate(Object Sender, Exception Exception);
        #endregion

        #region Server Properties and Members
        private System.IO.TextWriter writer = System.Console.Out;
        private static Thread MainThread;
        /// <summary>
        /// Static, like MainThread and MainThreadController, so every TCPServer instance shares one
        /// client table. Each key is a StateObject and each value its Socket.
        /// </summary>
        static Hashtable States = Hashtable.Synchronized(new Hashtable());
        private int _Port = 0;  //puerto de escucha
        private bool _CanListen = true;  //indicador de capacidad de escucha de conexiones
        private string _ListenAddress = ""; //dirección de escucha
        public static ManualResetEvent MainThreadController = new ManualResetEvent(false);

        /// <summary>
        /// Evento de conexion de un nuevo cliente.
        /// </summary>
        public event OnConnectDelegate OnConnect;
        /// <summary>
        /// Evento de desconexion de un cliente.
        /// </summary>
        public event OnDisconnectDelegate OnDisconnect;
        /// <summary>
        /// Evento de recepción de un dato desde un cliente.
        /// </summary>
        public event OnDataReceivedDelegate OnDataReceived;
        /// <summary>
        /// Evento de envio de informacion hacia un cliente
        /// </summary>
        public event OnDataSentDelegate OnDataSent;
        /// <summary>
        /// Evento de error en la comunicacion hacia un cliente.
        /// </summary>
        public event OnErrorDelegate OnError;

        /// <summary>
        /// Direccion de escucha
        /// </summary>
        public string ListenAddress
        {
            get { return _ListenAddress; }
            set { _ListenAddress = value; }
        }

        /// <summary>
        /// Puerto de escucha
        /// </summary>
        public int Port
        {
            get { return _Port; }
            set { _Port = value; }
        }

        /// <summary>
        /// Indicador de capacidad de escucha 
        /// </summary>
        public bool CanListen
        {
            get { return _CanListen; }
            set { _CanListen = value; }
        }
        #endregion
        /// <summary>
        /// Inicia el proceso de escucha.
        /// </summary>
        public void Listen()
        {
            writer.WriteLine(System.DateTime.Now.ToString() +" - Listen()");
            writer.Flush();
            // A background thread does not keep the process alive. Each call replaces the shared
            // static MainThread.
            MainThread = new Thread(new ThreadStart(MainOperation));
            MainThread.IsBackground = true;
            MainThread.Start();
        }

        public void Stop()
        {
            writer.WriteLine(System.DateTime.Now.ToString() +" - Stop()");
            writer.Flush();
            //Detiene el escuchador de conexiones y cierra las conexiones abiertas
            _CanListen = false;
            // Works on a copy because closing a socket makes its pending ReadCallback remove the
            // entry from States.
            foreach (Socket Client in new ArrayList(States.Values))
            {
                try
                {
                    Client.Close();
                }
                catch (Exception ex)
                {
                    if (OnError != null)
                        OnError(this, ex);
                    // An exception here ends Stop before States.Clear runs.
                    return;
                }
            }
            States.Clear();
        }

        #region Server Listen Methods
        private void MainOperation()
        {
            //Server listen socket
            Socket listener = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);

            writer.WriteLine(System.DateTime.Now.ToString() +" - MainOperation()");
            writer.Flush();

            try
            {
                // An empty or null address listens on every IPv4 interface. A text that
                // IPAddress.Parse rejects, or an address that does not fit the InterNetwork
                // socket, ends up in OnError.
                IPEndPoint localEndPoint = new IPEndPoint(String.IsNullOrEmpty(_ListenAddress) ? IPAddress.Any : IPAddress.Parse(_ListenAddress), _Port);
                listener.Bind(localEndPoint);
                //Maximum client connection pending from server
                listener.Listen(1);

                while (_CanListen)
                {
                    // Reset comes before BeginAccept. If it came after, a fast AcceptCallback
                    // could Set first and be cleared, leaving the loop below waiting.
                    MainThreadController.Reset();
                    writer.WriteLine(System.DateTime.Now.ToString() +" - Start BeginAccept.");
                    writer.Flush();
                    listener.BeginAccept(new AsyncCallback(AcceptCallback), listener);

                   
                    // Waits in 100 ms slices so Stop is noticed within about 100 ms even when no
                    // client connects. It breaks out as soon as AcceptCallback signals, to post
                    // the next accept.
                    while (_CanListen)
                    {
                        if (MainThreadController.WaitOne(100,true))
                        {
                            break;
                        }
                    }

                    

                }

                // Closing the listener makes a pending BeginAccept complete. EndAccept then
                // throws, and AcceptCallback logs it and returns.
                listener.Close();
            }

            catch (Exception ex)
            {
                if (OnError != null)
                    OnError(this, ex);
            }
        }

        private void AcceptCallback(IAsyncResult ar)
        {
            // Signals first so the main thread can post the next accept while this client is still
            // being set up.
            MainThreadController.Set();
            writer.WriteLine(System.DateTime.Now.ToString() +" - AcceptCallback()");
            writer.Flush();
            var listener = (Socket)ar.AsyncState;
            Socket handler;

            try
            {
                handler = listener.EndAccept(ar);
                 writer.WriteLine(System.DateTime.Now.ToString() +" - EndAccept");
            writer.Flush();
                
            }
            catch (Exception ex)
            {
               writer.WriteLine(System.DateTime.Now.ToString() +" - AcceptCallback() - EndAccept exception: "+ ex.Message);
            writer.Flush();
            return;
            }

            //Trigger the OnConnect event
            if (OnConnect != null)
                OnConnect(this, handler.RemoteEndPoint);

            // Create client state object.  
            var clientState = new StateObject();
            clientState.Socket = handler;
            clientState.EndPoint = (System.Net.IPEndPoint)handler.RemoteEndPoint;

            // Each StateObject is new, so this key is never a duplicate.
            States.Add(clientState, clientState.Socket);

            // Start waiting for a synchronous socket to send data  
            try
            {
                // The first read asks for exactly 4 bytes, so the length header never shares a
                // read with body bytes.
                handler.BeginReceive(clientState.Buffer, 0, 4, 0, new AsyncCallback(ReadCallback), clientState);
                writer.WriteLine(System.DateTime.Now.ToString() +" - AcceptCallback() - BeginReceive");
            writer.Flush();
            }
            catch (Exception ex)
            {
                writer.WriteLine(System.DateTime.Now.ToString() +" - AcceptCallback() - Exception: "+ ex.Message);
            writer.Flush();
            if (States.Contains(clientState))
                    States.Remove(clientState);
                handler.Close();
                if (OnDisconnect != null)
                    OnDisconnect(this, clientState.EndPoint);
            }
        }

        private void ReadCallback(IAsyncResult ar)
        {
            //Get StateObject asociated with ReadCallback function.
            var state = (StateObject)ar.AsyncState;

            Socket handler = state.Socket;

            writer.WriteLine(System.DateTime.Now.ToString()+" - ReadCallback()");
            writer.Flush();

            int NumberOfBytesRead = 0;

             // Read data from the client socket.   
            try
            {
                NumberOfBytesRead = handler.EndReceive(ar);
                writer.WriteLine(System.DateTime.Now.ToString() +" - ReadCallback() - NumBytesRead: " + NumberOfBytesRead.ToString());
                writer.Flush();   
                
            }
            catch (SocketException ex)
            {
                writer.WriteLine(System.DateTime.Now.ToString() +" - ReadCallback() - Exception: "+ ex.Message);
                writer.Flush();
                if(States.Contains(state))
                States.Remove(state);
                handler.Close();
                if(OnDisconnect!=null)
					OnDisconnect(this,state.EndPoint);
				return;
            }
            catch(ObjectDisposedException ex)
            {
                // The socket is already disposed, for example by Stop, so it is only unregistered,
                // not closed again.
                writer.WriteLine(System.DateTime.Now.ToString() +" - ReadCallback() - Exception: "+ ex.Message);
                writer.Flush();
                if(States.Contains(state))
                States.Remove(state);
                if(OnDisconnect!=null)
					OnDisconnect(this,state.EndPoint);
				return;
            }
            catch(Exception ex)
            {
                writer.WriteLine(System.DateTime.Now.ToString() +" - ReadCallback() - Exception: "+ ex.Message);
                writer.Flush();
                // Any other exception is only reported. The client stays in States and no further
                // receive is posted.
                if(OnError!=null)
                    OnError(this,ex);
			   return;
            }

            if (NumberOfBytesRead > 0)
            {          
                writer.WriteLine(System.DateTime.Now.ToString() +" - ReadCallback() - TransferSize: "+ state.TransferSize.ToString());
                writer.Flush();
                //Recibe el tamaño total de datos a recibir
                if (state.TransferSize == 0)
                {
                    //Espera a tener los 4 bytes de longitud completos
                    state.HeaderReceived += NumberOfBytesRead;
                    // The header can arrive split across reads. The rest is requested at the
                    // offset where the previous piece ended.
                    if (state.HeaderReceived < 4)
                    {
                        try
                        {
                            handler.BeginReceive(state.Buffer, state.HeaderReceived, 4 - state.HeaderReceived, 0, new AsyncCallback(ReadCallback), state);
                        }
                        catch (Exception ex)
                        {
                            if (OnError != null)
                                OnError(this, ex);
                        }
                        return;
                    }
                    state.HeaderReceived = 0;
                    // A new stream per message keeps bytes of the previous message out of this
                    // one.
                    state.ms = new MemoryStream();
                   
                    // The length is in host byte order, as BitConverter writes it in Send and
                    // Broadcast. All four header bytes must sit at Buffer[0..3], which is why
                    // partial header reads continue at offset HeaderReceived.
                    state.TransferSize = BitConverter.ToUInt32(state.Buffer, 0);

                    //Adapta el buffer para recibir los datos 
                    var NewBuffer = new byte[state.Buffer.Length - 4]; 

                    // Header reads are never asked for more than 4 bytes in total, so no body
                    // bytes ever sit after the header here, and NumberOfBytesRead drops to 0 on
                    // the next step.
                    Array.Copy(state.Buffer, 4, NewBuffer, 0, state.Buffer.Length - 4);

                    state.Buffer = NewBuffer;

                    //Descuenta los bytes de longitud de lo recibido
                    NumberOfBytesRead = Math.Max(NumberOfBytesRead - 4, 0);

                    writer.WriteLine(System.DateTime.Now.ToString() +" - ReadCallback() - TransferSize: "+ state.TransferSize.ToString());
                    writer.WriteLine(System.DateTime.Now.ToString() +" - ReadCallback() - StateBufferLen: "+ state.Buffer.Length.ToString() + "  StateBuffer: "+ state.Buffer?.ToString());
                    writer.Flush();                
                }
                
                //Guarda lo recibido en el MemoryStream asociado
                if(NumberOfBytesRead>state.Buffer.Length)
                    state.ms.Write(state.Buffer, 0, state.Buffer.Length);
                else    
                    state.ms.Write(state.Buffer,0,NumberOfBytesRead);

                writer.WriteLine(System.DateTime.Now.ToString() +" - ReadCallback() - MemoryStream: "+ state.ms.Length.ToString() );
                writer.Flush();   

                  //Verifica si ya recibio la totalidad de los datos
                  if (state.ms.Length >= state.TransferSize)
                  {
                        //Dispara el evento OnDataReceived indicando que se recibieron los datos completos
                        if (OnDataReceived != null)
                            OnDataReceived(this, state.ms.ToArray(), state);
                        // The closed stream is never written again: TransferSize is now 0, so the
                        // next read goes through the header branch, which creates a fresh
                        // MemoryStream first.
                        state.ms.Close();

                        state.TransferSize = 0;

                        writer.WriteLine(System.DateTime.Now.ToString() +" - ReadCallback() - Send Event OnDataReceived. ");
                        writer.Flush(); 
                  }
                
                //Vuelve a poner el buffer para recibir datos
                state.Buffer = new byte[1024];
                try
                {
                    // Body reads ask for at most StateObject.BufferSize bytes, never more than
                    // what is still missing. For example, TransferSize 250 is read as 100, 100 and
                    // 50 bytes. Once a message is complete, the next read asks for exactly 4
                    // bytes, the next length header.
                    handler.BeginReceive(state.Buffer, 0, state.TransferSize == 0 ? 4 : (int)Math.Min(StateObject.BufferSize, state.TransferSize - state.ms.Length), 0,
                        new AsyncCallback(ReadCallback), state);
                    writer.WriteLine(System.DateTime.Now.ToString() +" - ReadCallback() - BeginReceive again. ");
                    writer.Flush();                                                    
                }
                catch(Exception ex)
                {
                    writer.WriteLine(System.DateTime.Now.ToString() +" - ReadCallback() - Error starting BeginReceive again. ");
                    writer.Flush();                       
                    if(OnError!=null)
                        OnError(this,ex);
                }
            }
            else         
            {
                // Zero bytes read means the peer closed its side of the connection.
                if(States.Contains(state))
                States.Remove(state);
                handler.Close();
                if(OnDisconnect!=null)
					OnDisconnect(this,state.EndPoint);
            }
        }

        //Send hacia cliente
        public void Send(Socket Handler, byte[] Data)
        {
            //Adapta los datos a enviar
            byte[] Lenght = BitConverter.GetBytes((UInt32)Data.Length);

            // Frame layout is a 4-byte length followed by the payload. For example, a 5-byte
            // payload gives a 9-byte frame.
            var FinalData = new byte[Data.Length + 4];

            Array.Copy(Data, 0, FinalData, 4, Data.Length);
            Array.Copy(Lenght, 0, FinalData, 0, 4);

            //Envía
            Handler.BeginSend(FinalData, 0, FinalData.Length, SocketFlags.None, new AsyncCallback(SendCallback), Handler);
            writer.WriteLine(System.DateTime.Now.ToString() +" - Send() ");
            writer.Flush();                                  
        }

        //Send a cliente especifico desde su ClientState asociado
        public void Send(StateObject clientSate, String Data)
        {
            byte[] FinalData = Encoding.UTF8.GetBytes(Data);

            // The client must still be registered. A key missing from the Hashtable yields null
            // here instead of a socket.
            Send((Socket)States[clientSate], FinalData);
        }

        //Send MultiCast
        public void Broadcast(byte[] Data)
        {
            //Verifica si los datos que se desean enviar existen
            if (Data == null)
                return;

            //Adapta los datos para enviar
            byte[] Lenght = BitConverter.GetBytes((UInt32)Data.Length);

            var FinalData = new byte[Data.Length + 4];
            Array.Copy(Data, 0, FinalData, 4, Data.Length);
            Array.Copy(Lenght, 0, FinalData, 0, 4);
           
            //Empieza el envio a todos los clientes conectados
            lock (States.SyncRoot)
            foreach (Socket sckClient in States.Values)
            {
                // This runs while States.SyncRoot is held, so callbacks that add or remove clients
                // wait until the loop ends. Every client is sent the same FinalData array.
                sckClient.BeginSend(FinalData, 0, FinalData.Length, SocketFlags.None, new AsyncCallback(SendCallback), sckClient);
            }
        }

        public void Broadcast(string Data)
        {
            //Transforma el string a Bytes
            byte[] TmpData = Encoding.UTF8.GetBytes(Data);

            //Preparar metodo de envi
            byte[] Lenght = BitConverter.GetBytes((UInt32)TmpData.Length);

            var FinalData = new byte[TmpData.Length + 4];
            Array.Copy(TmpData, 0, FinalData, 4, TmpData.Length);
            Array.Copy(Lenght, 0, FinalData, 0, 4);

            //Send a los clientes
            lock (States.SyncRoot)
            foreach (Socket sckClient in States.Values)
            {
                sckClient.BeginSend(FinalData, 0, FinalData.Length, SocketFlags.None, new AsyncCallback(SendCallback), sckClient);
            }
        }

        private void SendCallback(IAsyncResult ar)
        {
            writer.WriteLine(System.DateTime.Now.ToString() +" - SendCallback() ");
            writer.Flush(); 
            try
            {
                var handler = (Socket)ar.AsyncState;

                // The count includes the 4-byte length prefix.
                var BytesSent = handler.EndSend(ar);

                if (OnDataSent != null)
                    OnDataSent(this, BytesSent);
            }
            catch (Exception ex)
            {
                if (OnError != null)
                    OnError(this, ex);
            }
        }
        #endregion
    }
}
