<?xml version="1.0" encoding="utf-8"?>
<!--
  AONDAVDirectoryListing.xslt: turns a DORLERIA change-set document (cs/e, namespace quasadex:dorleria)
  into the HTML listing of one DAV collection (M4322-03).
-->
<xsl:stylesheet version="1.0"
    xmlns:xsl="http://www.w3.org/1999/XSL/Transform"
    xmlns:d="quasadex:dorleria"
    xmlns:h="dorleria:4322"
    exclude-result-prefixes="d h">

  <xsl:output method="html" indent="yes" encoding="utf-8" />

  <!-- URI of the requested top resource, absolute URI path with leading and trailing slash -->
  <xsl:param name="BaseURI" select="'/'" />
  <!-- DOM of resource and path segments, to linked -->
  <xsl:param name="Segments" />
  <!-- where the resources (style sheet) are -->
  <xsl:param name="Resources" select="''" />

  <xsl:template match="/">
    <html>
      <head>
        <title><xsl:value-of select="$BaseURI" /></title>
        <xsl:if test="$Resources != ''">
          <link rel="stylesheet" type="text/css" href="/{$Resources}/listing.css" />
        </xsl:if>
      </head>
      <body>
        <h1>
          <xsl:for-each select="$Segments/h:segment">
            <a href="{@href}"><xsl:value-of select="." /></a>
            <xsl:text> / </xsl:text>
          </xsl:for-each>
        </h1>
        <table>
          <tr><th>Name</th><th>Size</th><th>Changed</th></tr>
          <xsl:for-each select="d:cs/d:e[@k='directory']">
            <xsl:sort select="@n" />
            <tr>
              <td><a href="{$BaseURI}{@n}/"><xsl:value-of select="@n" />/</a></td>
              <td></td>
              <td><xsl:value-of select="@t" /></td>
            </tr>
          </xsl:for-each>
          <xsl:for-each select="d:cs/d:e[@k='file']">
            <xsl:sort select="@n" />
            <tr>
              <td><a href="{$BaseURI}{@n}"><xsl:value-of select="@n" /></a></td>
              <td><xsl:value-of select="d:c/d:stream/@size" /></td>
              <td><xsl:value-of select="@t" /></td>
            </tr>
          </xsl:for-each>
        </table>
      </body>
    </html>
  </xsl:template>
</xsl:stylesheet>
