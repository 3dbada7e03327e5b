<?xml version="1.0" encoding="utf-8"?>
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
  <xsl:import href="Shared.xsl"/>
  <xsl:template match="Configuration" mode="mo"><c8y_Configuration><name><xsl:value-of select="@name"/></name><status><xsl:value-of select="@status"/></status></c8y_Configuration></xsl:template>
  <xsl:template match="Network" mode="mo"><hr_Network><xsl:apply-templates select="GUID|REF|SerialNumber|EthernetMACaddress|Gateway|IPAddress|SubnetMask" mode="field"/></hr_Network></xsl:template>
</xsl:stylesheet>
