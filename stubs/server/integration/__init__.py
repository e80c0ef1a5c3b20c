"""Placeholder of the soltevan integration, served by the server stand-in."""
DOMAIN = "soltevan"
