<?xml version="1.0" encoding="utf-8"?>
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
  <xsl:import href="Shared.xsl"/>
  <xsl:template match="Radio" mode="mo"><hr_Radio><xsl:apply-templates select="GUID|REF|SerialNumber|AccessPoint_MACAddress|Channel|ConnectionMode|Firmware_Version|MAC_Address|RSSI|SSID" mode="field"/></hr_Radio></xsl:template>
  <xsl:template match="Network" mode="mo"><hr_Network><xsl:apply-templates select="GUID|REF|SerialNumber|EthernetMACaddress|Gateway|IPAddress|SubnetMask" mode="field"/></hr_Network></xsl:template>
</xsl:stylesheet>
