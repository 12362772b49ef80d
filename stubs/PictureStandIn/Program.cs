// Stand-in for a ComfyUI server and for stable-diffusion.cpp's sd-server: no picture renderer can
// be had here, so this draws a plain PNG from the prompt and seed. See Server.cs.

using PictureStandIn;

Server.Build(args).Run();
