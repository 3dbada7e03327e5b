<?xml version="1.0" encoding="utf-8"?>
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
  <xsl:import href="Shared.xsl"/>
  <xsl:template match="PicFirmwareVersion" mode="mo"><PicFirmware_Version><xsl:value-of select="."/></PicFirmware_Version></xsl:template>
  <xsl:template match="MainPcbaSerialNumber" mode="mo"><Main_Pcba_SerialNumber><xsl:value-of select="."/></Main_Pcba_SerialNumber></xsl:template>
  <xsl:template match="VncState" mode="mo"><hr_VncState><xsl:value-of select="."/></hr_VncState></xsl:template>
  <xsl:template match="LastVitalSent" mode="mo"><hr_LastVitalSent><xsl:value-of select="."/></hr_LastVitalSent></xsl:template>
  <xsl:template match="CalibrationSignature" mode="mo"><hr_Calibration_Signature><xsl:value-of select="."/></hr_Calibration_Signature></xsl:template>
  <xsl:template match="LastCalibrationDate" mode="mo"><hr_Last_Calibration_Date><xsl:value-of select="."/></hr_Last_Calibration_Date></xsl:template>
  <xsl:template match="Configuration" mode="mo"><c8y_Configuration><name><xsl:value-of select="@name"/></name><status><xsl:value-of select="@status"/></status></c8y_Configuration></xsl:template>
  <xsl:template match="Radio" mode="mo"><hr_Radio><xsl:apply-templates select="GUID|REF|SerialNumber|AccessPoint_MACAddress|Channel|ConnectionMode|Firmware_Version|MAC_Address|RSSI|SSID" mode="field"/></hr_Radio></xsl:template>
  <xsl:template match="SpO2" mode="mo"><hr_SpO2><xsl:apply-templates select="GUID|SerialNumber|Firmware_Version|Hardware_Version|Module_Name|Module_Type" mode="field"/></hr_SpO2></xsl:template>
  <xsl:template match="Network" mode="mo"><hr_Network><xsl:apply-templates select="GUID|REF|SerialNumber|EthernetMACaddress|Gateway|IPAddress|SubnetMask" mode="field"/></hr_Network></xsl:template>
  <xsl:template match="SureTemp" mode="mo"><hr_SureTemp><xsl:apply-templates select="GUID|REF|SerialNumber|Bootloader_Version|Calibration_Signature|Cycle_Count|Firmware_Version|Hardware_Version|Last_Calibration_Date|USB_Bootloader_Version|USB_Version" mode="field"/></hr_SureTemp></xsl:template>
</xsl:stylesheet>
