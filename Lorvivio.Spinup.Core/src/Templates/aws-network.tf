# AWS network: a VPC on {cidr_block} with two subnets in the region's first two availability
# zones. AwsProvider fills the placeholders in braces.

terraform {
  required_providers {
    aws = { source = "hashicorp/aws" }
  }
}

provider "aws" {
  region = "{region}"
}

data "aws_availability_zones" "available" {
  state = "available"
}

resource "aws_vpc" "main" {
  cidr_block = "{cidr_block}"

  tags = {
    Name = "{resource_name}"
  }
}

resource "aws_subnet" "subnet_1" {
  vpc_id            = aws_vpc.main.id
  cidr_block        = "{subnet_cidr_1}"
  availability_zone = data.aws_availability_zones.available.names[0]

  tags = {
    Name = "{resource_name}-subnet-1"
  }
}

resource "aws_subnet" "subnet_2" {
  vpc_id            = aws_vpc.main.id
  cidr_block        = "{subnet_cidr_2}"
  availability_zone = data.aws_availability_zones.available.names[1]

  tags = {
    Name = "{resource_name}-subnet-2"
  }
}

output "resource_id" {
  value = aws_vpc.main.id
}

output "cidr_block" {
  value = aws_vpc.main.cidr_block
}

output "subnet_1_id" {
  value = aws_subnet.subnet_1.id
}

output "subnet_2_id" {
  value = aws_subnet.subnet_2.id
}
