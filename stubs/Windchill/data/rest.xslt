<?xml version="1.0" encoding="utf-8"?>
<!-- Sample REST rule: a SavedSearch page (<root><value>...</value>...</root>) or a query answer
     (<root><items><ID/><attributes><key/><value/></attributes>...</items>...</root>), as JsonXmler
     converts them, into DataImporter's objects. An object with an image gets its ID as thumbnail. -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
  <xsl:template match="/">
    <objects>
      <xsl:for-each select="root/value | root/items">
        <xsl:variable name="a" select="attributes"/>
        <object>
          <name><xsl:value-of select="Number | $a[key='Number']/value"/></name>
          <titleEN><xsl:value-of select="Name | $a[key='Name']/value"/></titleEN>
          <tree>root</tree>
          <Type><xsl:value-of select="Type | $a[key='Type']/value"/></Type>
          <State><xsl:value-of select="State | $a[key='State']/value"/></State>
          <ModifyDate><xsl:value-of select="ModifyStamp | $a[key='thePersistInfo.modifyStamp']/value"/></ModifyDate>
          <xsl:if test="Thumbnail | $a[key='Thumbnail']">
            <thumbnail><xsl:value-of select="ID"/></thumbnail>
          </xsl:if>
        </object>
      </xsl:for-each>
    </objects>
  </xsl:template>
</xsl:stylesheet>
