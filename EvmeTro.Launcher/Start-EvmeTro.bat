@"%~dp0EvmeTro.Launcher.exe"
