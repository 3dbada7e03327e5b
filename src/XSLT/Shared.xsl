<?xml version="1.0" encoding="utf-8"?>
<!--
  What the device stylesheets share. Each model's stylesheet (the file whose name starts with the
  model, see ConfigXMLFileProcessor.GetXSLTFile; this file's name must start with none) imports
  this one and adds its own fields in mode "mo" and, where they differ, its "readings". Together
  they turn a device config file ("<Model>-<Serial>_config.xml") into the mapping XML that
  GenericJson.xslt writes as JSON (the shape of DataContracts.InputFileData). Input:
    <DeviceConfig model="..." time="ISO 8601 with offset (required)">
      <Name/> <SerialNumber/> <FirmwareVersion/> <HardwareRevision/> <AssetTag/> <Location/>
      <GUID/> <DeviceREF/> ...model fields...
      <Battery>...<Voltage unit="V">12.1</Voltage>...</Battery>     module blocks, fields named
      <RunTime_SinceBoot unit="h">12.5</RunTime_SinceBoot>           as in the data contracts
      <Total_Run_Time unit="h">5120</Total_Run_Time>
      <Events><Event type="..." time="... (required)">text</Event></Events>
    </DeviceConfig>
  Only the fields with a template in mode "mo" reach the managed object.
-->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
  <xsl:output method="xml" encoding="utf-8"/>
  <xsl:param name="deviceId"/>
  <!-- The measured fields; a model with other ones sets its own "readings". -->
  <xsl:variable name="batteryReadings" select="DeviceConfig/Battery/Current|DeviceConfig/Battery/Cycle_Count|DeviceConfig/Battery/Designed_Capacity|DeviceConfig/Battery/Full_Charge_Capacity|DeviceConfig/Battery/Remaining_Capacity|DeviceConfig/Battery/Temperature|DeviceConfig/Battery/Voltage"/>
  <xsl:variable name="readings" select="$batteryReadings|DeviceConfig/RunTime_SinceBoot|DeviceConfig/Total_Run_Time"/>

  <xsl:template match="/">
    <xsl:if test="not(DeviceConfig)">
      <xsl:message terminate="yes">The root element is not DeviceConfig</xsl:message>
    </xsl:if>
    <xsl:apply-templates select="DeviceConfig"/>
  </xsl:template>

  <xsl:template match="DeviceConfig">
    <mapping>
      <managedObject>
        <xsl:apply-templates select="@time|*" mode="mo"/>
      </managedObject>
      <xsl:if test="$readings">
        <measurements>
          <type>hr_CSM_Measurements</type>
          <time><xsl:value-of select="@time"/></time>
          <source><id><xsl:value-of select="$deviceId"/></id></source>
          <hr_CSM_Measurements>
            <xsl:apply-templates select="$readings" mode="reading"/>
          </hr_CSM_Measurements>
        </measurements>
      </xsl:if>
      <events>
        <eachevent json="array">
          <xsl:for-each select="Events/Event">
            <event>
              <source><id><xsl:value-of select="$deviceId"/></id></source>
              <type><xsl:value-of select="@type"/></type>
              <text><xsl:value-of select="."/></text>
              <version><xsl:value-of select="../../FirmwareVersion"/></version>
              <time><xsl:value-of select="@time"/></time>
            </event>
          </xsl:for-each>
        </eachevent>
      </events>
    </mapping>
  </xsl:template>

  <!-- Managed object: one template per field; a model adds its own, other elements are dropped. -->
  <xsl:template match="*" mode="mo"/>
  <xsl:template match="@time" mode="mo"><hr_SMReceiveDateTime><xsl:value-of select="."/></hr_SMReceiveDateTime></xsl:template>
  <xsl:template match="Name" mode="mo"><name><xsl:value-of select="."/></name></xsl:template>
  <xsl:template match="SerialNumber" mode="mo"><hr_SerialNumber><xsl:value-of select="."/></hr_SerialNumber></xsl:template>
  <xsl:template match="FirmwareVersion" mode="mo"><c8y_Firmware><version><xsl:value-of select="."/></version></c8y_Firmware></xsl:template>
  <xsl:template match="HardwareRevision" mode="mo"><c8y_Hardware><serialNumber><xsl:value-of select="../SerialNumber"/></serialNumber><revision><xsl:value-of select="."/></revision></c8y_Hardware></xsl:template>
  <xsl:template match="AssetTag" mode="mo"><hr_AssetTag><xsl:value-of select="."/></hr_AssetTag></xsl:template>
  <xsl:template match="Location" mode="mo"><hr_Location><xsl:value-of select="."/></hr_Location></xsl:template>
  <xsl:template match="GUID" mode="mo"><hr_GUID><xsl:value-of select="."/></hr_GUID></xsl:template>
  <xsl:template match="DeviceREF" mode="mo"><hr_DeviceREF><xsl:value-of select="."/></hr_DeviceREF></xsl:template>
  <xsl:template match="RunTime_SinceBoot" mode="mo"><hr_RunTime_SinceBoot><xsl:value-of select="."/></hr_RunTime_SinceBoot></xsl:template>
  <xsl:template match="Total_Run_Time" mode="mo"><hr_Total_Run_Time><xsl:value-of select="."/></hr_Total_Run_Time></xsl:template>
  <xsl:template match="Battery" mode="mo"><hr_Battery><xsl:apply-templates select="GUID|REF|SerialNumber|Manufacture_Date|Manufacturer_Name|Temperature|Voltage|Current|Remaining_Capacity|Full_Charge_Capacity|Cycle_Count|Designed_Capacity" mode="field"/></hr_Battery></xsl:template>
  <xsl:template match="*" mode="field"><xsl:element name="{local-name()}"><xsl:value-of select="."/></xsl:element></xsl:template>

  <!-- Measurements: {"unit": the unit attribute, "value": the number}. -->
  <xsl:template match="Battery/*" mode="reading"><xsl:element name="Battery_{local-name()}"><unit><xsl:value-of select="@unit"/></unit><value json="number"><xsl:value-of select="."/></value></xsl:element></xsl:template>
  <xsl:template match="*" mode="reading"><xsl:element name="{local-name()}"><unit><xsl:value-of select="@unit"/></unit><value json="number"><xsl:value-of select="."/></value></xsl:element></xsl:template>
</xsl:stylesheet>
