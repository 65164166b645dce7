<?xml version="1.0" encoding="utf-8"?>
<!-- Sample REST rule: a SavedSearch page (<root><value>...</value>...</root>) or a query answer
     (<root><items><ID/><attributes>...</attributes></items>...</root>), as JsonXmler converts them,
     into DataImporter's objects. An object with an image gets its ID as thumbnail. -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
  <xsl:template match="/">
    <objects>
      <xsl:for-each select="root/value | root/items">
        <xsl:variable name="a" select="self::value | attributes"/>
        <object>
          <name><xsl:value-of select="$a/Number"/></name>
          <titleEN><xsl:value-of select="$a/Name"/></titleEN>
          <tree>root</tree>
          <Type><xsl:value-of select="$a/Type"/></Type>
          <State><xsl:value-of select="$a/State"/></State>
          <ModifyDate><xsl:value-of select="$a/ModifyStamp | $a/thePersistInfo.modifyStamp"/></ModifyDate>
          <xsl:if test="$a/Thumbnail">
            <thumbnail><xsl:value-of select="ID"/></thumbnail>
          </xsl:if>
        </object>
      </xsl:for-each>
    </objects>
  </xsl:template>
</xsl:stylesheet>
