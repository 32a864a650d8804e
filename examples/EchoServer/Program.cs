// Ejemplo de host de TCPServer: responde cada mensaje con "echo: " y difunde cada linea de la consola.
// Uso: dotnet run --project examples/EchoServer -- PUERTO [DIRECCION]
using System;
using System.Text;
using NetworkServerComunication;

var server = new TCPServer();
// The port argument is required; a missing or non-numeric one throws here, before any handler is
// attached.
server.Port = int.Parse(args[0]);
if (args.Length > 1)
    server.ListenAddress = args[1];

server.OnConnect += (sender, client) => Console.WriteLine("Connected: " + client);
server.OnDisconnect += (sender, client) => Console.WriteLine("Disconnected: " + client);
server.OnDataReceived += (sender, data, state) =>
{
    string text = Encoding.UTF8.GetString(data);
    Console.WriteLine("Received from " + state.EndPoint + ": " + text);
    // The reply goes only to the client that sent the message.
    server.Send(state, "echo: " + text);
};
server.OnDataSent += (sender, bytes) => Console.WriteLine("Sent: " + bytes + " bytes");
server.OnError += (sender, ex) => Console.WriteLine("Error: " + ex.Message);
server.Listen();

//Cada linea de la consola va a todos los clientes; "stop" detiene el servidor
string line;
// ReadLine returns null at end of input, which ends the loop.
while ((line = Console.ReadLine()) != null)
{
    // Only the exact, case-sensitive word counts.
    if (line == "stop")
        server.Stop();
    else
        server.Broadcast(line);
}
