<?xml version="1.0" encoding="utf-8"?>
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
  <xsl:import href="Shared.xsl"/>
  <xsl:template match="CalibrationSignature" mode="mo"><hr_Calibration_Signature><xsl:value-of select="."/></hr_Calibration_Signature></xsl:template>
  <xsl:template match="LastCalibrationDate" mode="mo"><hr_Last_Calibration_Date><xsl:value-of select="."/></hr_Last_Calibration_Date></xsl:template>
  <xsl:template match="SpO2" mode="mo"><hr_SpO2><xsl:apply-templates select="GUID|SerialNumber|Firmware_Version|Hardware_Version|Module_Name|Module_Type" mode="field"/></hr_SpO2></xsl:template>
  <xsl:template match="SureTemp" mode="mo"><hr_SureTemp><xsl:apply-templates select="GUID|REF|SerialNumber|Bootloader_Version|Calibration_Signature|Cycle_Count|Firmware_Version|Hardware_Version|Last_Calibration_Date|USB_Bootloader_Version|USB_Version" mode="field"/></hr_SureTemp></xsl:template>
</xsl:stylesheet>
