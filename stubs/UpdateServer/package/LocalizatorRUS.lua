-- Sample addon file of the update server's stand-in package.
LocalizatorRUS = { name = "LocalizatorRUS" }
