<?xml version="1.0" encoding="utf-8"?>
<!--
  Second pass of GatewayAgentXsltTransformation.GenerateJSON: turns the mapping XML that a device
  stylesheet writes into JSON text, element by element:
    - an element with element children is an object of its children ("name":value, in order);
    - json="array" makes an element an array of its children's values (so an empty one is []);
    - json="number" writes the text unquoted; text that is not a number stops the transform;
    - any other element is a string with " \ and line breaks / tabs escaped; "time" and "type"
      must not be empty (they are required and cannot be made up here).
  The file name must not start with a device model prefix (ConfigXMLFileProcessor.GetXSLTFile).
-->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
  <xsl:output method="text" encoding="utf-8"/>
  <xsl:strip-space elements="*"/>

  <xsl:template match="/">
    <xsl:text>{</xsl:text>
    <xsl:apply-templates select="*" mode="member"/>
    <xsl:text>}</xsl:text>
  </xsl:template>

  <xsl:template match="*" mode="member">
    <xsl:if test="position() &gt; 1">,</xsl:if>
    <xsl:text>"</xsl:text>
    <xsl:value-of select="local-name()"/>
    <xsl:text>":</xsl:text>
    <xsl:apply-templates select="." mode="value"/>
  </xsl:template>

  <xsl:template match="*[@json='array']" mode="value" priority="3">
    <xsl:text>[</xsl:text>
    <xsl:for-each select="*">
      <xsl:if test="position() &gt; 1">,</xsl:if>
      <xsl:apply-templates select="." mode="value"/>
    </xsl:for-each>
    <xsl:text>]</xsl:text>
  </xsl:template>

  <xsl:template match="*[@json='number']" mode="value" priority="2">
    <xsl:variable name="number" select="number(normalize-space(.))"/>
    <xsl:if test="string($number) = 'NaN'">
      <xsl:message terminate="yes">
        <xsl:value-of select="concat('Not a number in ', local-name(..), ': &quot;', ., '&quot;')"/>
      </xsl:message>
    </xsl:if>
    <xsl:value-of select="$number"/>
  </xsl:template>

  <xsl:template match="*[*]" mode="value" priority="1">
    <xsl:text>{</xsl:text>
    <xsl:apply-templates select="*" mode="member"/>
    <xsl:text>}</xsl:text>
  </xsl:template>

  <xsl:template match="*" mode="value">
    <xsl:if test="(local-name() = 'time' or local-name() = 'type') and normalize-space(.) = ''">
      <xsl:message terminate="yes">
        <xsl:value-of select="concat('Missing ', local-name(), ' in ', local-name(..))"/>
      </xsl:message>
    </xsl:if>
    <xsl:text>"</xsl:text>
    <xsl:call-template name="escape">
      <xsl:with-param name="text" select="string(.)"/>
    </xsl:call-template>
    <xsl:text>"</xsl:text>
  </xsl:template>

  <!-- JSON string escaping: \ first, then ", line feed, carriage return and tab. -->
  <xsl:template name="escape">
    <xsl:param name="text"/>
    <xsl:variable name="backslash">
      <xsl:call-template name="replace">
        <xsl:with-param name="text" select="$text"/>
        <xsl:with-param name="from" select="'\'"/>
        <xsl:with-param name="to" select="'\\'"/>
      </xsl:call-template>
    </xsl:variable>
    <xsl:variable name="quote">
      <xsl:call-template name="replace">
        <xsl:with-param name="text" select="$backslash"/>
        <xsl:with-param name="from" select="'&quot;'"/>
        <xsl:with-param name="to" select="'\&quot;'"/>
      </xsl:call-template>
    </xsl:variable>
    <xsl:variable name="linefeed">
      <xsl:call-template name="replace">
        <xsl:with-param name="text" select="$quote"/>
        <xsl:with-param name="from" select="'&#10;'"/>
        <xsl:with-param name="to" select="'\n'"/>
      </xsl:call-template>
    </xsl:variable>
    <xsl:variable name="return">
      <xsl:call-template name="replace">
        <xsl:with-param name="text" select="$linefeed"/>
        <xsl:with-param name="from" select="'&#13;'"/>
        <xsl:with-param name="to" select="'\r'"/>
      </xsl:call-template>
    </xsl:variable>
    <xsl:call-template name="replace">
      <xsl:with-param name="text" select="$return"/>
      <xsl:with-param name="from" select="'&#9;'"/>
      <xsl:with-param name="to" select="'\t'"/>
    </xsl:call-template>
  </xsl:template>

  <xsl:template name="replace">
    <xsl:param name="text"/>
    <xsl:param name="from"/>
    <xsl:param name="to"/>
    <xsl:choose>
      <xsl:when test="contains($text, $from)">
        <xsl:value-of select="concat(substring-before($text, $from), $to)"/>
        <xsl:call-template name="replace">
          <xsl:with-param name="text" select="substring-after($text, $from)"/>
          <xsl:with-param name="from" select="$from"/>
          <xsl:with-param name="to" select="$to"/>
        </xsl:call-template>
      </xsl:when>
      <xsl:otherwise>
        <xsl:value-of select="$text"/>
      </xsl:otherwise>
    </xsl:choose>
  </xsl:template>
</xsl:stylesheet>
