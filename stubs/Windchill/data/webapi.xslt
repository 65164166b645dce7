<?xml version="1.0" encoding="utf-8"?>
<!-- Sample WebAPI rule: the zip's JSON, as JsonXmler converts it (<root><objects>...</objects>...</root>),
     into DataImporter's <objects><object><key>value</key>...</object></objects>. -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
  <xsl:template match="/">
    <objects>
      <xsl:for-each select="root/objects">
        <object>
          <name><xsl:value-of select="Number"/></name>
          <titleEN><xsl:value-of select="Name"/></titleEN>
          <tree>root</tree>
          <Type><xsl:value-of select="Type"/></Type>
          <State><xsl:value-of select="State"/></State>
          <ModifyDate><xsl:value-of select="ModifyStamp"/></ModifyDate>
        </object>
      </xsl:for-each>
    </objects>
  </xsl:template>
</xsl:stylesheet>
