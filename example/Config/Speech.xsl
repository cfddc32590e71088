<?xml version="1.0"?>
<!-- Hands the speech generator the SPEECH pack of the built waves only. -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
  <xsl:template match="@*|node()"><xsl:copy><xsl:apply-templates select="@*|node()"/></xsl:copy></xsl:template>
  <xsl:template match="Pack[@name!='SPEECH']"/>
</xsl:stylesheet>
