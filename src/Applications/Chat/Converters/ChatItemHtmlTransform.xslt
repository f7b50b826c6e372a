<?xml version="1.0" encoding="utf-8"?>
<!-- Renders a chat item's body (the PHTML form of the posted HTML: <div class="PHTML">...</div>) as
     the body.html of the posting: the converted markup is kept as it is. -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
  <xsl:output method="xml" omit-xml-declaration="yes" encoding="utf-8"/>
  <xsl:template match="@*|node()">
    <xsl:copy>
      <xsl:apply-templates select="@*|node()"/>
    </xsl:copy>
  </xsl:template>
</xsl:stylesheet>
