// Stand-in for an OpenAI-style chat completions server (e.g. LM Studio, llama.cpp's llama-server),
// used here because no LLM server can be had.

ChatStandIn.Server.Build(args).Run();
