@echo off
rem The installer step that CircuitAnatomySetup.exe runs from the unpacked app:
rem for this Windows account only, with no administrator rights.
setlocal
set "DEST=%LOCALAPPDATA%\Programs\Circuit Anatomy"
set "EXE=%DEST%\CircuitAnatomy.exe"
set "LNK=%APPDATA%\Microsoft\Windows\Start Menu\Programs\Circuit Anatomy.lnk"
set "DESK=%USERPROFILE%\Desktop\Circuit Anatomy.lnk"
set "KEY=HKCU\Software\Microsoft\Windows\CurrentVersion\Uninstall\CircuitAnatomy"

xcopy "%~dp0*" "%DEST%\" /E /I /Y /Q >nul || exit /b 1

powershell -NoProfile -Command "$w = New-Object -ComObject WScript.Shell; foreach ($l in $env:LNK, $env:DESK) { $s = $w.CreateShortcut($l); $s.TargetPath = $env:EXE; $s.Save() }" || exit /b 1

reg add "%KEY%" /v DisplayName /d "Circuit Anatomy" /f >nul || exit /b 1
reg add "%KEY%" /v DisplayIcon /d "%EXE%" /f >nul || exit /b 1
reg add "%KEY%" /v UninstallString /d "cmd.exe /c del \"%LNK%\" \"%DESK%\" & reg delete \"%KEY%\" /f & rd /s /q \"%DEST%\"" /f >nul || exit /b 1
exit /b 0
