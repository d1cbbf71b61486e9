@echo off
rem Lets you choose cloudmusic.exe, saves it, then opens immersive listening (named by TouhouNCM's messages).
start "" "%~dp0TouhouNCM.exe" --select-client
