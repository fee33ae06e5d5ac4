%let TOTAL=42;
Region=&REGION. Factor=&FACTOR
&INDATA
