using Shared.Debug;

Log.Error("client: the start is not joined yet");
return 1;
