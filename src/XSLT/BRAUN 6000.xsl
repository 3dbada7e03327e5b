<?xml version="1.0" encoding="utf-8"?>
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
  <xsl:import href="Shared.xsl"/>
  <!-- No run times: neither readings nor fields of the managed object. -->
  <xsl:variable name="readings" select="$batteryReadings"/>
  <xsl:template match="RunTime_SinceBoot|Total_Run_Time" mode="mo"/>
  <xsl:template match="LastCalibrationDate" mode="mo"><hr_Last_Calibration_Date><xsl:value-of select="."/></hr_Last_Calibration_Date></xsl:template>
</xsl:stylesheet>
