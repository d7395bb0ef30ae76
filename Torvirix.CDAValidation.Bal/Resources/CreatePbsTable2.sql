INSERT INTO tbl_conceptqry (code, codesystem, codesystemname, codesystemversion, displayName, referenceSet, caseSensitive)
SELECT code, '1.2.36.1.2001.1005.23', 'Australian PBS Manufacturer Code', '#version#', title, '', '0' FROM Concepts WHERE code NOT LIKE '_____%'
