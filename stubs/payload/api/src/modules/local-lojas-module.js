// Loads the internal @zenlania/lojas-api module, which the installer checks for.
'use strict';
module.exports = require('@zenlania/lojas-api/src/lojas');
