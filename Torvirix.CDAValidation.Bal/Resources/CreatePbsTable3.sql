INSERT INTO tbl_codeSystems (CodeSystemName, CodeSystemVersion, CodeSystem) SELECT 'Australian PBS Manufacturer Code', '#version#', '1.2.36.1.2001.1005.23'
