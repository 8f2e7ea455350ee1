@echo off
rem Starts WelneNo from this folder, with the arguments given, e.g. a document to recognise.
start "" "%~dp0.local\bin\LocalOCR.exe" %*
