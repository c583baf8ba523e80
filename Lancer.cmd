@echo off
rem RC360 : demarrage sous Windows. RC360.exe, runtime\ et app\ sont dans ce dossier.
rem Options : --reprise (reprise d'une archive .rc360), --captures DOSSIER (fenetres enregistrees en PNG).
cd /d "%~dp0"
if not exist "runtime\python.exe" (echo runtime\python.exe introuvable dans %~dp0 & pause & exit /b 1)
start "" "%~dp0RC360.exe" %*
