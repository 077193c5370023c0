// Stand-in for the signalling server the program signs in to (the real one can't be had): a small
// working replacement with real state and routing. See SignalingServerApp.
using RemoteDesktop.Stubs.SignalingServer;

var app = SignalingServerApp.Build(args);
app.Run();
