@echo off
rem Reset the Winsock catalog (removes broken LSP entries); run as administrator, then restart.
netsh winsock reset
pause
