<?xml version="1.0" encoding="utf-8"?>
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
  <xsl:import href="Shared.xsl"/>
  <xsl:template match="CalibrationSignature" mode="mo"><hr_Calibration_Signature><xsl:value-of select="."/></hr_Calibration_Signature></xsl:template>
  <xsl:template match="LastCalibrationDate" mode="mo"><hr_Last_Calibration_Date><xsl:value-of select="."/></hr_Last_Calibration_Date></xsl:template>
</xsl:stylesheet>
