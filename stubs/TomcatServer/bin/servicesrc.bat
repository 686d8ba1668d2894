@echo off
rem Stand-in for the Tomcat install's service script template: ServerHelper writes bin\service.bat
rem from it, with the Java options and the memory in MB in place of the placeholders below.
"%~dp0Tomcat9.exe" //IS//%SERVICE_NAME% --JvmOptions "-Dcatalina.home=%CATALINA_HOME%;-DCustitem=cust" --JvmMs #memorysize# --JvmMx #memorysize#
